// The two functions C# calls: InitApp once the page has loaded, and receiveFromCSharp with each reply.
function InitApp() {
    CombinedApp.init();
}

// A reply comes as JSON text (bridge replies) or as an object (the list pushed after load). A
// project list is { type: "PROJECT_LIST", projects } or { command: "PROJECT_LIST", data }.
function receiveFromCSharp(message) {
    var msg = typeof message === "string" ? JSON.parse(message) : message;
    var kind = msg.command || msg.type;
    if (kind === "CALC_RESULT") {
        CombinedApp.onResult(msg.data);
    } else if (kind === "PROJECT_LIST") {
        CombinedApp.showProjects(msg.projects || msg.data || {});
    } else if (kind === "DELETE_CONFIRMED") {
        CombinedApp.onDeleteConfirmed();
    } else if (kind === "ERROR") {
        CombinedApp.showError(msg.message);
    } else if (msg.error) {
        CombinedApp.showError("Save failed: " + msg.error);
    }
}
