return await GarlaTix.Client.ClientCli.RunAsync(args);
