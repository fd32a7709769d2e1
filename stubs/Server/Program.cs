RallaVik.Server.BranchServer.Create(args).Run();
