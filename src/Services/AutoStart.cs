/*
 * Creates, checks and removes a Task Scheduler task that starts the running executable with
 * --background at logon, with the highest available rights. All of it runs schtasks.exe through
 * Proc.Run and judges the result by the exit code. Exists only looks for the task name. IsCurrent
 * also reads the task's XML export and compares its command path and arguments with this process,
 * so a moved exe reads as not current. Install writes the task XML to a temporary file and
 * replaces any existing task. Failures are logged, not thrown.
 */
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace Obronix.Insider.Services;

/// <summary>
/// Запуск при входе в Windows: задание планировщика "Obronix Insider" с наивысшими правами
/// (программе нужны права администратора, ключ Run их не даёт). Всё – через schtasks.exe.
/// </summary>
public static class AutoStart
{
    public const string TaskName = "Obronix Insider";

    private static string Schtasks => Proc.Sys("schtasks.exe");

    /// <summary>
    /// When ProcessPath is null this is empty, so Install would register an empty Command and
    /// IsCurrent would match only a task whose Command is empty.
    /// </summary>
    private static string Exe => Environment.ProcessPath ?? "";

    /// <summary>
    /// Exit code 0 from /Query means the task exists. Any other code, including a run that fails or
    /// times out after 20 s, counts as absent.
    /// </summary>
    public static bool Exists() => Proc.Run(Schtasks, $"/Query /TN \"{TaskName}\"", 20_000).Code == 0;

    /// <summary>задание есть и запускает этот exe (по его нынешнему пути) с --background</summary>
    public static bool IsCurrent()
    {
        var r = Proc.Run(Schtasks, $"/Query /TN \"{TaskName}\" /XML", 20_000);
        if (r.Code != 0) { return false; }
        try
        {
            // Elements are matched by LocalName, so the task namespace need not be spelled out.
            // Only the first Exec action is checked.
            var exec = XDocument.Parse(r.StdOut.Trim()).Descendants().FirstOrDefault(e => e.Name.LocalName == "Exec");
            // Surrounding quotes are stripped, so a stored "C:\App\x.exe" with quotes compares
            // equal to C:\App\x.exe without them.
            var command = exec?.Elements().FirstOrDefault(e => e.Name.LocalName == "Command")?.Value.Trim().Trim('"');
            var arguments = exec?.Elements().FirstOrDefault(e => e.Name.LocalName == "Arguments")?.Value.Trim();
            // A missing Exec or Command gives null, which never equals a non-empty path. The path
            // comparison ignores case, but the arguments must be exactly --background.
            return string.Equals(command, Exe, StringComparison.OrdinalIgnoreCase) && arguments == "--background";
        }
        catch (Exception ex)
        {
            // Unparsable output is logged and treated as not current.
            Log.Error("автозапуск: задание не разобрано", ex);
            return false;
        }
    }

    /// <summary>создать или заменить задание</summary>
    public static void Install()
    {
        var e = SecurityElement.Escape;
        // Escaping keeps characters such as & or < in a user name, or in the exe path below, from
        // breaking the XML.
        var user = e(Environment.UserDomainName + "\\" + Environment.UserName);
        var xml = $"""
            <?xml version="1.0" encoding="UTF-16"?>
            <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
              <RegistrationInfo><Description>Obronix Insider: работа в фоне</Description></RegistrationInfo>
              <Triggers><LogonTrigger><Enabled>true</Enabled><UserId>{user}</UserId></LogonTrigger></Triggers>
              <Principals><Principal id="Author"><UserId>{user}</UserId><LogonType>InteractiveToken</LogonType><RunLevel>HighestAvailable</RunLevel></Principal></Principals>
              <Settings>
                <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
                <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
                <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
                <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>
                <Enabled>true</Enabled>
              </Settings>
              <Actions Context="Author"><Exec><Command>{e(Exe)}</Command><Arguments>--background</Arguments></Exec></Actions>
            </Task>
            """;
        // schtasks takes the task XML from a file, as ProxyMode hands netsh its settings.
        var temp = Path.Combine(Path.GetTempPath(), $"obronix-insider-task-{Environment.ProcessId}.xml");
        try
        {
            // Encoding.Unicode matches the UTF-16 declaration in the XML. The process id in the
            // file name keeps two running instances from sharing a file, and the finally block
            // deletes it whatever happens.
            File.WriteAllText(temp, xml, Encoding.Unicode);
            // /F replaces a task of the same name, so calling Install again also refreshes the
            // path after the exe has moved.
            var r = Proc.Run(Schtasks, $"/Create /F /TN \"{TaskName}\" /XML \"{temp}\"", 30_000);
            Log.Info(r.Code == 0 ? $"автозапуск: задание создано ({Exe} --background)" : "автозапуск: задание не создано: " + r.Text);
        }
        catch (Exception ex) { Log.Error("автозапуск: задание не создано", ex); }
        finally { try { File.Delete(temp); } catch { /* ничего страшного */ } }
    }

    /// <summary>снять задание, если оно есть</summary>
    public static void Remove()
    {
        // Checking first means a missing task produces no failure log line.
        if (!Exists()) { return; }
        var r = Proc.Run(Schtasks, $"/Delete /F /TN \"{TaskName}\"", 30_000);
        Log.Info(r.Code == 0 ? "автозапуск: задание снято" : "автозапуск: задание не снято: " + r.Text);
    }
}
