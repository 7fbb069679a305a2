// Awaits NodeHost.RunAsync with the command-line arguments and returns its result as the process
// exit code.
return await GarlaTix.Node.NodeHost.RunAsync(args);
