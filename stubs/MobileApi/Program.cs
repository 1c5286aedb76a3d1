// Stand-in for the app's mobile API server: starts it on MOBILEAPI_URLS (default http://127.0.0.1:5080) and waits.
var urls = Environment.GetEnvironmentVariable("MOBILEAPI_URLS") ?? "http://127.0.0.1:5080";
var app = MobileApi.MobileApiServer.Start(urls);
Console.WriteLine($"Mobile API stand-in listening on {urls} (API under /api, update files under /mobile-apk)");
app.WaitForShutdown();
