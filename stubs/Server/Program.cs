// Stand-in for the maker's web services (calculation, licence, checkout): run it with
// --urls http://127.0.0.1:<port> and point PELNETRA_API_URL and PELNETRA_LICENSE_API_URL at it.
Stubs.Server.StubServer.Create(args).Run();
