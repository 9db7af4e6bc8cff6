// Stand-in for the Velbelix server (see StandInServer.cs).
Velbelix.PortMapping.ServerStandIn.StandInServer.Create(args).Run();
