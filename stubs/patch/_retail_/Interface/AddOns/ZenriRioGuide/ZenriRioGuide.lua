-- Stand-in addon served by stubs/server.
print("ZenriRio Guide loaded")
