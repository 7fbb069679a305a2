// Builds the control-plane web host from command-line arguments and runs it.
GarlaTix.ControlPlane.ControlPlaneHost.Build(args).Run();
