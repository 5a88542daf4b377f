/*
 * Shows Windows toast notifications under the app's own identity. Init gives the process the AUMID
 * and records a display name and icon for it in HKCU, and Show and ShowInfo later send toasts
 * under that same AUMID. Each method catches its own exceptions and logs them: Init fails
 * silently, and both Show methods return false.
 */
using System.Runtime.InteropServices;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using Microsoft.Win32;

namespace Obronix.Insider.Services;

/// <summary>
/// Уведомления Windows от имени приложения: AUMID процесса и его запись в HKCU\Software\Classes\AppUserModelId.
/// </summary>
public static class Toast
{
    /// <summary>AUMID Obronix Insider – отправитель уведомлений приложения</summary>
    public const string Aumid = "Obronix.Insider";

    /// <summary>
    /// The HRESULT this returns is not checked, so only exceptions from the registry calls below
    /// reach the catch.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "SetCurrentProcessExplicitAppUserModelID", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string id);

    /// <summary>назначить процессу AUMID и прописать для него имя и иконку</summary>
    public static void Init()
    {
        try
        {
            SetCurrentProcessExplicitAppUserModelID(Aumid);
            // CreateSubKey opens the key or creates it, so calling Init again just rewrites the
            // same two values.
            using var cu = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Classes\AppUserModelId\" + Aumid)!;
            cu.SetValue("DisplayName", "Obronix Insider");
            cu.SetValue("IconUri", Path.Combine(AppContext.BaseDirectory, "Assets", "app.png"));
        }
        catch (Exception ex)
        {
            Log.Error("регистрация уведомлений", ex);
        }
    }

    /// <summary>показать уведомление со ссылкой; false – Windows его не приняла</summary>
    public static bool Show(string title, string text, string url)
    {
        try
        {
            // Escape turns &, <, >, quotes and apostrophes into entities, so the strings can sit
            // safely in both XML text and attributes.
            var e = System.Security.SecurityElement.Escape;
            var u = e(url);
            // The escaped url is both the toast's launch value and the button's arguments; with
            // protocol activation, clicking either one opens it as a URI.
            var xml = "<toast activationType=\"protocol\" launch=\"" + u + "\"><visual><binding template=\"ToastGeneric\">" +
                "<text>" + e(title) + "</text><text>" + e(text) + "</text>" +
                "</binding></visual><actions><action content=\"Открыть статью\" activationType=\"protocol\" arguments=\"" +
                u + "\" /></actions></toast>";
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            // Using the Aumid from Init makes the toast appear with the registered name and icon.
            ToastNotificationManager.CreateToastNotifier(Aumid).Show(new ToastNotification(doc));
            Log.Info("уведомление показано: " + text);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("уведомление Windows не показано", ex);
            return false;
        }
    }

    /// <summary>показать уведомление без ссылки; false – Windows его не приняла</summary>
    public static bool ShowInfo(string title, string text)
    {
        try
        {
            var e = System.Security.SecurityElement.Escape;
            var doc = new XmlDocument();
            // There is no launch attribute and no actions, so clicking this toast opens nothing.
            doc.LoadXml("<toast><visual><binding template=\"ToastGeneric\"><text>" + e(title) + "</text><text>" + e(text) +
                "</text></binding></visual></toast>");
            ToastNotificationManager.CreateToastNotifier(Aumid).Show(new ToastNotification(doc));
            Log.Info("уведомление показано: " + text);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("уведомление Windows не показано", ex);
            return false;
        }
    }
}
