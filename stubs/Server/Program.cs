// Stand-in for one pharmacy branch's server (see BranchServer.cs): `dotnet run --project stubs/Server -- --urls http://localhost:5080`.
RallaVik.Server.BranchServer.Create(args).Run();
