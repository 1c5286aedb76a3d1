using AndroidHost;
using AndroidStandIn;
using Plugin.LocalNotification;
using Plugin.Maui.Audio;

namespace TaldeNo.Tests;

/// <summary>
/// The app started as the start program starts it, on a fresh device against the seeded server,
/// and the user's steps on its text screen, found by the text they show.
/// </summary>
public static class PhoneSteps
{
    public static Phone Start(bool networkOn = true)
    {
        ServiceLayer.StartServer(reload: true);
        LocalNotificationCenter.Current.Shown.Clear();
        AudioManager.Played.Clear();
        var phone = new Phone(ServiceLayer.NewDataDirectory());
        if (!networkOn) phone.Do("network off");
        return phone;
    }

    /// <summary>
    /// The number of the first element on screen whose line shows the text.
    /// </summary>
    public static int Number(this Phone phone, string text, int skip = 0)
    {
        var lines = phone.Render().Split('\n').Where(l => l.Length > 4 && char.IsDigit(l[2]) && l.Contains(text)).ToList();
        Assert.True(lines.Count > skip, $"'{text}' is not on the screen:\n{phone.Render()}");
        return int.Parse(lines[skip][..3]);
    }

    public static void Tap(this Phone phone, string text, int skip = 0) => Ok(phone, phone.Do($"tap {phone.Number(text, skip)}"));

    public static void Type(this Phone phone, string field, string value) => Ok(phone, phone.Do($"type {phone.Number(field)} {value}"));

    public static void Pick(this Phone phone, string picker, string item) => Ok(phone, phone.Do($"pick {phone.Number(picker)} {item}"));

    public static void Check(this Phone phone, string text) => Ok(phone, phone.Do($"check {phone.Number(text)}"));

    /// <summary>
    /// The message of the open dialog, which the given button then closes.
    /// </summary>
    public static string Answer(this Phone phone, string button)
    {
        var dialog = AndroidDevice.Dialogs.FirstOrDefault();
        Assert.True(dialog != null, $"no dialog is open:\n{phone.Render()}");
        Ok(phone, phone.Do($"answer {button}"));
        return dialog.Message;
    }

    public static void SignIn(this Phone phone, string driverNumber, string password)
    {
        phone.Type("Driver Number", driverNumber);
        phone.Type("Password", password);
        phone.Tap("button (Login)");
    }

    /// <summary>
    /// D200 on the stop list of M-2001, with the seeded message to the driver taken away so that
    /// no unread message holds the work back, and the scanner's name saved first when given.
    /// </summary>
    public static Phone OnStopList(string scannerName = null)
    {
        var phone = Start();
        lock (MobileApi.MobileApiServer.Store) MobileApi.MobileApiServer.Store["Messages"].Clear();
        if (scannerName != null) SecureStorage.SetAsync("ScannerName", scannerName).Wait();
        phone.SignIn("D200", "pass200");
        phone.Check("check box");
        phone.Tap("button (Start Route)");
        return phone;
    }

    public static bool Shows(this Phone phone, string text) => phone.Render().Contains(text);

    /// <summary>
    /// Lets the app run until the condition holds, for what the scanner's service does on its
    /// own thread (it polls its socket every 200 ms).
    /// </summary>
    public static void WaitFor(this Phone phone, Func<bool> condition)
    {
        for (var i = 0; i < 40 && !condition(); i++) phone.Do("wait 0.3");
        Assert.True(condition(), phone.Render());
    }

    private static void Ok(Phone phone, string answer) => Assert.True(answer == null, $"{answer}\n{phone.Render()}");
}
