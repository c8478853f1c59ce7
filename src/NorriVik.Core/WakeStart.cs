/*
 * Registers or removes a Windows scheduled task that launches the running executable when the
 * System log records the Power-Troubleshooter wake event. Apply writes the task definition as a
 * UTF-16 XML file in the temp folder, hands it to schtasks /Create, and deletes the file
 * afterwards whether or not creation worked. IsRegistered asks schtasks /Query instead. Every
 * schtasks call goes through Run, which turns exit code 0 into null and anything else, including a
 * process that fails to start, into error text.
 */
using System.Diagnostics;
using System.Security;
using System.Text;

namespace NorriVik.Core;

/// <summary>
/// "Start NorriVik after the computer wakes": a Windows Task Scheduler task (schtasks) triggered by
/// the System log's wake event (Microsoft-Windows-Power-Troubleshooter, event 1).
/// </summary>
public static class WakeStart
{
    /// <summary>
    /// The fixed name is how Apply(false) and IsRegistered find the task that Apply(true) created.
    /// </summary>
    private const string TaskName = "NorriVikWake";

    /// <summary>Creates or deletes the task; null on success, else the error text.</summary>
    public static string? Apply(bool enable)
    {
        // Disabling only deletes the task, and /F skips the confirmation prompt; any nonzero exit
        // comes back as error text rather than null.
        if (!enable) return Run("/Delete", "/TN", TaskName, "/F");
        var xml = Path.Combine(Path.GetTempPath(), TaskName + ".xml");
        try
        {
            // Encoding.Unicode writes UTF-16 with a byte order mark, which matches the encoding
            // the XML declaration names. When ProcessPath is null the command is written empty.
            File.WriteAllText(xml, TaskXml(Environment.ProcessPath ?? ""), Encoding.Unicode);
            // /F overwrites an existing task of the same name, so enabling twice replaces the task
            // instead of failing.
            return Run("/Create", "/TN", TaskName, "/XML", xml, "/F");
        }
        catch (Exception ex) { return ex.Message; }
        finally
        {
            // Delete errors are swallowed here because an exception thrown in finally would
            // replace the create step's result.
            try { File.Delete(xml); } catch { }
        }
    }

    /// <summary>
    /// Any failure reads as "not registered", including schtasks failing to start, since Run
    /// returns text for every error.
    /// </summary>
    public static bool IsRegistered() => Run("/Query", "/TN", TaskName) == null;

    /// <summary>
    /// Returns null on exit code 0, otherwise stderr followed by stdout, trimmed.
    /// </summary>
    private static string? Run(params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo("schtasks")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // ArgumentList passes each argument separately, so a temp path containing spaces stays
            // one argument.
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            // Stdout is drained asynchronously while stderr is read in full. Reading both
            // synchronously, one after the other, could block if the child filled the other pipe's
            // buffer.
            var stdout = p.StandardOutput.ReadToEndAsync();
            var stderr = p.StandardError.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode == 0) return null;
            var text = (stderr + stdout.Result).Trim();
            // For example, exit code 1 with no output gives "schtasks: 1".
            return text.Length > 0 ? text : "schtasks: " + p.ExitCode;
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>
    /// The event query is entity-escaped because it sits as text inside Subscription, and
    /// SecurityElement.Escape keeps characters such as &amp; or &lt; in the path from breaking the
    /// XML. IgnoreNew means a second wake event starts no second copy while one runs, and PT0S
    /// removes the run-time limit. InteractiveToken runs the program in the logged-on user's
    /// session.
    /// </summary>
    private static string TaskXml(string exe) =>
        "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\n" +
        "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\n" +
        "  <Triggers>\n" +
        "    <EventTrigger>\n" +
        "      <Enabled>true</Enabled>\n" +
        "      <Subscription>&lt;QueryList&gt;&lt;Query Id=\"0\" Path=\"System\"&gt;&lt;Select Path=\"System\"&gt;" +
        "*[System[Provider[@Name='Microsoft-Windows-Power-Troubleshooter'] and EventID=1]]" +
        "&lt;/Select&gt;&lt;/Query&gt;&lt;/QueryList&gt;</Subscription>\n" +
        "    </EventTrigger>\n" +
        "  </Triggers>\n" +
        "  <Principals>\n" +
        "    <Principal id=\"Author\"><LogonType>InteractiveToken</LogonType></Principal>\n" +
        "  </Principals>\n" +
        "  <Settings>\n" +
        "    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>\n" +
        "    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>\n" +
        "    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>\n" +
        "    <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>\n" +
        "  </Settings>\n" +
        "  <Actions Context=\"Author\">\n" +
        $"    <Exec><Command>{SecurityElement.Escape(exe)}</Command></Exec>\n" +
        "  </Actions>\n" +
        "</Task>\n";
}
