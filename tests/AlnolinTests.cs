/*
 * Runs the built ALNOLIN.exe as a child process against a fresh client folder. It checks the exit
 * code and standard error of its verify mode, and checks that a plain start from a folder that
 * fails the check keeps running.
 */
using System.IO;
using Xunit;
using static Helpers;

public class AlnolinTests
{
    static (int, string) Verify(string folder)
    {
        using (var run = Start(Path.Combine(Built, "ALNOLIN.exe"), "--verify \"" + folder + "\""))
        {
            var error = run.StandardError.ReadToEnd().Trim();
            run.WaitForExit();
            return (run.ExitCode, error);
        }
    }

    [Fact]
    public void VerifyReportsTheFirstMissingOrChangedFile()
    {
        var folder = Client();
        // The fresh folder has no Assist.dll, so verify is expected to exit with 2 and name it;
        // once the file holds arbitrary text, the message changes to a changed file.
        Assert.Equal((2, "Required file missing: Assist.dll"), Verify(folder));
        Write(folder, "Assist.dll", "changed");
        Assert.Equal((2, "File changed: Assist.dll"), Verify(folder));
    }

    [Fact]
    public void PlainStartHoldsAtAMessageBoxWhenItsFolderFailsTheCheck()
    {
        var folder = Client();
        File.Copy(Path.Combine(Built, "ALNOLIN.exe"), Path.Combine(folder, "ALNOLIN.exe"));
        using (var run = Start(Path.Combine(folder, "ALNOLIN.exe"), ""))
        {
            // Still running after five seconds counts as waiting at a message box, so the test
            // kills it.
            Assert.False(run.WaitForExit(5000));
            run.Kill();
        }
    }
}
