GarlaTix.WxPayStub.WxPayStub.Build(args).Run();
