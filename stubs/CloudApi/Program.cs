// Stand-in for the remote backend that ApiConfiguration.BaseUrl names (env TELVOTO_API_BASE_URL):
// runs it on http://127.0.0.1:5081 (see CloudApiServer for the options).
CloudApi.CloudApiServer.Build(args).Run();
