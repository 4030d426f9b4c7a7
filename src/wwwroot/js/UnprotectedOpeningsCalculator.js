// One wall: its fields, the SpatialRequest it sends and the results it shows.
var WALL_FIELDS = [
    ["width", "Width (m)"],
    ["height", "Height (m)"],
    ["openings", "Glazed / unprotected openings (m²)"],
    ["distance", "Limiting distance (m)"]
];

function UnprotectedOpeningsCalculator(onRemove) {
    this.element = document.createElement("div");
    this.element.className = "wall";
    this.element.innerHTML = '<div class="wall-fields"><strong></strong>' +
        WALL_FIELDS.map(function (f) {
            return '<label>' + f[1] + ' <input type="text" data-field="' + f[0] + '"></label>';
        }).join("") +
        '<label class="check"><input type="checkbox" data-field="interpolate" checked> Interpolate</label>' +
        '<button type="button" class="danger">Remove</button></div><div class="wall-results"></div>';
    this.results = this.element.querySelector(".wall-results");
    this.element.querySelector("button").onclick = onRemove;
}

UnprotectedOpeningsCalculator.prototype.input = function (name) {
    return this.element.querySelector('[data-field="' + name + '"]');
};

UnprotectedOpeningsCalculator.prototype.setNumber = function (number) {
    this.number = number;
    this.element.querySelector("strong").textContent = "Wall " + number;
};

UnprotectedOpeningsCalculator.prototype.getValues = function () {
    var values = { interpolate: this.input("interpolate").checked };
    WALL_FIELDS.forEach(function (f) { values[f[0]] = this.input(f[0]).value; }, this);
    return values;
};

UnprotectedOpeningsCalculator.prototype.setValues = function (values) {
    WALL_FIELDS.forEach(function (f) { this.input(f[0]).value = values[f[0]] || ""; }, this);
    this.input("interpolate").checked = values.interpolate !== false;
};

// Adds the name of each empty or non-numeric field to errors.
UnprotectedOpeningsCalculator.prototype.readRequest = function (project, table, errors) {
    var numbers = {};
    WALL_FIELDS.forEach(function (f) {
        var text = this.input(f[0]).value.trim();
        if (text === "") errors.push("Wall " + this.number + ": " + f[1] + " is empty");
        else if (isNaN(Number(text))) errors.push("Wall " + this.number + ": " + f[1] + " is not a number");
        numbers[f[0]] = Number(text);
    }, this);
    return {
        FaceArea_m2: numbers.width * numbers.height,
        Openings_m2: numbers.openings,
        LimitDistance_m: numbers.distance,
        IsSprinklered: project.isSprinklered,
        IsHighResp: project.isFireResponse10MinOrLess,
        Table: table,
        BuildingWidth_m: numbers.width,
        BuildingHeight_m: numbers.height,
        UseInterpolation: this.input("interpolate").checked
    };
};

UnprotectedOpeningsCalculator.prototype.showResult = function (r) {
    var html = "", ns = r.NonSprinkler, s = r.Sprinkler, c = r.Construction, o = r.CombustibleOverride;
    if (ns) html += resultTable("Non-sprinklered", [
        ["Max openings allowed", percent(ns.ZValuePercent)],
        ["Max openings area", area(ns.MaxOpen_m2, ns.MaxOpen_ft2)],
        ["Limiting distance² area", ns.NsCalcMaxOpen_m2 == null ? "n/a" : area(ns.NsCalcMaxOpen_m2, ns.NsCalcMaxOpen_ft2)],
        ["Actual openings", percent(ns.ActualPct)],
        ["Result", passFail(ns.Pass)]]);
    if (s) html += resultTable("Sprinklered", [
        ["Table value", percent(s.ZBasePercent)],
        ["Max openings allowed", percent(s.MaxPctAllowedSpr)],
        ["Max openings area", area(s.MaxOpenSpr_m2, s.MaxOpenSpr_ft2)],
        ["Actual openings", percent(s.ActualPct)],
        ["Sprinkler standard", s.SprinklerStandard],
        ["Result", passFail(s.Pass)]]);
    if (c) html += resultTable("Construction", [
        ["Fire-resistance rating", c.FireResistanceRating],
        ["Construction", c.ConstructionRequired],
        ["Cladding", c.CladdingRequired],
        ["Limiting distance halved", c.LdOverrideActive ? "Yes" : "No"]]
        .concat(c.ShowNoteRow ? [["Note", c.Note]] : []));
    if (o) html += resultTable("Combustible override", [
        ["Combustible construction allowed", o.AllowCombustible ? "Yes" : "No"],
        ["Eligible for override", o.IsEligibleForOverride ? "Yes" : "No"],
        ["Max face area", area(o.MaxFaceArea_m2, o.MaxFaceArea_ft2)]]);
    this.results.innerHTML = html;
};

function resultTable(title, rows) {
    return "<div><h3>" + title + "</h3><table>" + rows.map(function (row) {
        return "<tr><th>" + row[0] + "</th><td>" + row[1] + "</td></tr>";
    }).join("") + "</table></div>";
}

function percent(value) {
    return value == null ? "n/a" : value.toFixed(1) + " %";
}

function area(m2, ft2) {
    return m2 == null ? "n/a" : m2.toFixed(2) + " m² (" + ft2.toFixed(1) + " ft²)";
}

function passFail(pass) {
    return pass ? '<span class="pass">PASS</span>' : '<span class="fail">FAIL</span>';
}
