return await GarlaTix.Admin.AdminCli.RunAsync(args);
