// The page's calls to C#. Each goes through window.sendToCSharp, which the app defines; the
// replies arrive in receiveFromCSharp (app.js).
var ApiClient = {
    // A message without a command is read as a SpatialRequest and answered with CALC_RESULT.
    calculate: function (request) {
        window.sendToCSharp(request);
    },
    saveProject: function (payload) {
        window.sendToCSharp({ command: "SAVE_PROJECT", payload: payload });
    },
    getProjectList: function () {
        window.sendToCSharp({ command: "GET_PROJECT_LIST" });
    },
    deleteProject: function (name) {
        window.sendToCSharp({ command: "DELETE_PROJECT", payload: { name: name } });
    },
    deleteAllProjects: function () {
        window.sendToCSharp({ command: "DELETE_ALL_PROJECTS" });
    }
};
