// The project and its walls: the form, the calculation of one wall at a time, and saved projects.
var PROJECT_TEXT_FIELDS = ["name", "projDate", "projName", "projLocation", "projClient", "projUser"];

function byId(id) {
    return document.getElementById(id);
}

var CombinedApp = {
    walls: [],
    queue: [],
    current: null,
    projects: {},

    init: function () {
        var self = this;
        byId("addWall").onclick = function () { self.addWall(); };
        byId("calculate").onclick = function () { self.calculate(); };
        byId("saveProject").onclick = function () { self.save(); };
        byId("deleteAll").onclick = function () { byId("confirmDeleteAll").hidden = false; };
        byId("confirmDeleteAllNo").onclick = function () { byId("confirmDeleteAll").hidden = true; };
        byId("confirmDeleteAllYes").onclick = function () {
            byId("confirmDeleteAll").hidden = true;
            self.showMessage("Deleting all projects...");
            ApiClient.deleteAllProjects();
        };
        this.addWall();
    },

    addWall: function (values) {
        var self = this;
        var wall = new UnprotectedOpeningsCalculator(function () { self.removeWall(wall); });
        if (values) wall.setValues(values);
        this.walls.push(wall);
        byId("walls").appendChild(wall.element);
        wall.setNumber(this.walls.length);
    },

    removeWall: function (wall) {
        this.walls.splice(this.walls.indexOf(wall), 1);
        wall.element.remove();
        this.walls.forEach(function (w, i) { w.setNumber(i + 1); });
    },

    readProject: function () {
        var info = {}, select = byId("buildingClassification");
        PROJECT_TEXT_FIELDS.forEach(function (id) { info[id] = byId(id).value.trim(); });
        info.buildingClassification = select.options[select.selectedIndex].text;
        info.isSprinklered = byId("isSprinklered").checked;
        info.isFireResponse10MinOrLess = byId("isFireResponse10MinOrLess").checked;
        return info;
    },

    // Nothing is sent while a field is empty or not a number; then the walls go one at a time,
    // each sent after the previous one's result has been shown.
    calculate: function () {
        var errors = [], project = this.readProject(), table = byId("buildingClassification").value;
        var requests = this.walls.map(function (w) { return w.readRequest(project, table, errors); });
        this.showMessage(errors.join("\n"));
        if (errors.length) return;
        this.queue = this.walls.map(function (w, i) {
            w.results.innerHTML = "";
            return { wall: w, request: requests[i] };
        });
        this.next();
    },

    next: function () {
        this.current = this.queue.shift() || null;
        if (this.current) ApiClient.calculate(this.current.request);
    },

    onResult: function (result) {
        if (!this.current) return;
        this.current.wall.showResult(result);
        this.next();
    },

    showError: function (text) {
        this.queue = [];
        this.current = null;
        this.showMessage(text);
    },

    showMessage: function (text) {
        byId("message").textContent = text;
    },

    save: function () {
        var info = this.readProject();
        if (!info.name) {
            this.showMessage("Enter a name to save the project as");
            return;
        }
        info.savedDate = new Date().toISOString();
        this.showMessage("");
        ApiClient.saveProject({ info: info, walls: this.walls.map(function (w) { return w.getValues(); }) });
    },

    showProjects: function (projects) {
        var self = this, list = byId("projectList"), names = Object.keys(projects).sort();
        this.projects = projects;
        list.innerHTML = names.length ? "" : "<li>No saved projects</li>";
        names.forEach(function (name) {
            var item = document.createElement("li");
            item.textContent = name + " ";
            item.appendChild(self.button("Load", function () { self.load(name); }));
            item.appendChild(self.button("Delete", function () { ApiClient.deleteProject(name); }));
            list.appendChild(item);
        });
    },

    button: function (text, onclick) {
        var button = document.createElement("button");
        button.type = "button";
        button.textContent = text;
        button.onclick = onclick;
        return button;
    },

    load: function (name) {
        var project = this.projects[name], info = project.info || {}, select = byId("buildingClassification");
        PROJECT_TEXT_FIELDS.forEach(function (id) { byId(id).value = info[id] || ""; });
        for (var i = 0; i < select.options.length; i++) {
            if (select.options[i].text === info.buildingClassification) select.selectedIndex = i;
        }
        byId("isSprinklered").checked = !!info.isSprinklered;
        byId("isFireResponse10MinOrLess").checked = info.isFireResponse10MinOrLess !== false;
        this.walls.slice().forEach(function (w) { this.removeWall(w); }, this);
        (project.walls || []).forEach(function (values) { this.addWall(values); }, this);
        this.showMessage("");
    },

    onDeleteConfirmed: function () {
        this.showMessage("");
        ApiClient.getProjectList();
    }
};
