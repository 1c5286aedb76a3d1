// The start of the app on the Android stand-in: applies the settings, starts the app as Android
// does, then shows its screen as text and reads commands, typed or piped, one a line.
using AndroidHost;

var api = Environment.GetEnvironmentVariable("TALDENO_API_URL") ?? "http://127.0.0.1:5080/api";
TaldeNo.App.APIEndPoint = api.TrimEnd('/');
TaldeNo.App.ApkUpdateEndPoint = TaldeNo.App.APIEndPoint.EndsWith("/api") ? TaldeNo.App.APIEndPoint[..^4] : TaldeNo.App.APIEndPoint;
var dataDirectory = Environment.GetEnvironmentVariable("ANDROID_DATA_DIR")
    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "taldeno-android");

var phone = new Phone(dataDirectory);
Console.Write(phone.Render());
while (Console.ReadLine() is { } line)
{
    if (line.Trim() == "quit") break;
    if (line.Trim().Length == 0) continue;
    Console.WriteLine($"> {line.Trim()}");
    var answer = phone.Do(line);
    if (answer != null) Console.WriteLine($"! {answer}");
    Console.Write(phone.Render());
}
