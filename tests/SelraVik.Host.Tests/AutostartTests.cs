/*
 * Tests JalleliaAutostartMachine against a throwaway task folder and Startup folder. The machine
 * gets a logger, the tasks root, the Startup folders and a delegate that receives each task
 * scheduler argument string and returns success. The tests record those strings instead of running
 * anything. Status classifies the task files and counts shortcuts, Remove deletes them, and
 * ReadTask and TaskXml read and build single task documents.
 */
using System.Text;
using System.Xml.Linq;
using SelraVik.Host;

namespace SelraVik.Host.Tests;

/// <summary>The launcher's logon tasks and Startup shortcuts that the update service reports and removes.</summary>
public class AutostartTests
{
    /// <summary>
    /// Builds a task document in the Task Scheduler XML namespace with one enabled trigger, one
    /// principal with a user and run level, and one Exec command. These are the fields the machine
    /// reads.
    /// </summary>
    private static string Task(string command, string runLevel, string trigger = "LogonTrigger") =>
        $"""
        <Task xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
          <Triggers><{trigger}><Enabled>true</Enabled></{trigger}></Triggers>
          <Principals><Principal id="Author"><UserId>BAY\guest</UserId><RunLevel>{runLevel}</RunLevel></Principal></Principals>
          <Actions><Exec><Command>{command}</Command></Exec></Actions>
        </Task>
        """;

    [Fact]
    public void Status_reports_the_foreign_task_and_counts_shortcuts_and_Remove_deletes_them_all()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var tasks = Path.Combine(root, "Tasks");
        Directory.CreateDirectory(Path.Combine(tasks, "WelmeTor"));
        // There are four task files: the WelmeTor folder's own, a root task with a quoted command
        // and HighestAvailable, one for an unrelated exe, and a launcher task started by a
        // CalendarTrigger instead of at logon.
        File.WriteAllText(Path.Combine(tasks, "WelmeTor", "Jallelia Launcher"), Task(@"C:\Jallelia\Launcher\JalleliaLauncher.exe", "LeastPrivilege"));
        File.WriteAllText(Path.Combine(tasks, "JalleliaStart"), Task(@"""C:\Jallelia\Launcher\JalleliaLauncher.exe""", "HighestAvailable"));
        File.WriteAllText(Path.Combine(tasks, "Other"), Task(@"C:\Tools\other.exe", "HighestAvailable"));
        File.WriteAllText(Path.Combine(tasks, "Daily"), Task(@"C:\Jallelia\Launcher\JalleliaLauncher.exe", "LeastPrivilege", "CalendarTrigger"));
        var startup = Path.Combine(root, "Startup");
        Directory.CreateDirectory(startup);
        // The shortcut is matched by content. The launcher path is written in UTF-16 and in
        // different letter case, and it still counts as one shortcut. Other.lnk points elsewhere
        // and is not counted.
        File.WriteAllBytes(Path.Combine(startup, "Jallelia.lnk"), Encoding.Unicode.GetBytes(@"xx C:\JALLELIA\Launcher\JalleliaLauncher.exe xx"));
        File.WriteAllBytes(Path.Combine(startup, "Other.lnk"), Encoding.ASCII.GetBytes(@"C:\Tools\other.exe"));
        var calls = new List<string>();
        // The delegate records each argument string and reports success, so Remove's task
        // deletions can be counted without touching a real scheduler.
        var machine = new JalleliaAutostartMachine(_ => { }, tasks, [startup], args => { calls.Add(args); return true; });

        var status = machine.Status();
        Assert.Equal(JalleliaAutostartTaskKind.Elevated, status.Task);
        Assert.Equal(@"BAY\guest", status.TaskUser);
        Assert.Equal(1, status.StartupShortcuts);
        Assert.Equal(0, status.RunEntries);

        machine.Remove();
        // Exactly two of the four task files draw a "/Delete " call, and one of them names the
        // task under WelmeTor.
        Assert.Equal(2, calls.Count(c => c.StartsWith("/Delete ")));
        Assert.Contains(calls, c => c.Contains(@"/TN ""WelmeTor"));
        Assert.False(File.Exists(Path.Combine(startup, "Jallelia.lnk")));
        Assert.True(File.Exists(Path.Combine(startup, "Other.lnk")));
    }

    [Fact]
    public void A_task_in_the_WelmeTor_folder_is_WelmeTors_own()
    {
        // A WelmeTor folder path makes the task WelmeTor's own, even with a boot trigger,
        // HighestAvailable and an environment variable in its command.
        var task = JalleliaAutostartMachine.ReadTask(@"WelmeTor\Jallelia Launcher",
            XDocument.Parse(Task(@"%SystemDrive%\Jallelia\Launcher\JalleliaLauncher.exe", "HighestAvailable", "BootTrigger")));
        Assert.Equal(JalleliaAutostartTaskKind.WelmeTor, task!.Kind);
    }

    [Fact]
    public void Restore_refuses_without_a_trusted_launcher_and_registers_nothing()
    {
        var calls = new List<string>();
        // "none" as tasks root and no Startup folders leave no launcher to find. Restore returns
        // null with the reason and makes no calls.
        var machine = new JalleliaAutostartMachine(_ => { }, "none", [], args => { calls.Add(args); return true; });
        Assert.Null(machine.Restore(out var error));
        Assert.Contains("no launcher", error);
        Assert.Empty(calls);
    }

    [Fact]
    public void Restore_task_runs_the_launcher_as_the_user_who_logs_on()
    {
        // Reading back the XML that TaskXml builds gives S-1-5-32-545, the well-known SID of the
        // built-in Users group, instead of one named account.
        var xml = JalleliaAutostartMachine.TaskXml(@"C:\Jallelia\Launcher\JalleliaLauncher.exe");
        var read = JalleliaAutostartMachine.ReadTask(@"WelmeTor\Jallelia Launcher", xml);
        Assert.Equal(JalleliaAutostartTaskKind.WelmeTor, read!.Kind);
        Assert.Equal("S-1-5-32-545", read.User);
    }
}
