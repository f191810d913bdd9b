/*
 * Starts the built 3245Acalibration.dll with `dotnet` as a separate process, one fresh temporary
 * working folder per run, and captures its standard output. Tests then assert on that text and,
 * where a run writes files, on the CSV found in the returned folder. Start takes the program's
 * folder, so a test can run a private copy that has its own config file.
 */
using System.Diagnostics;
using Xunit;

namespace Anagram.Tests;

/// <summary>
/// Runs the built program as its users do, on the stand-in bench, each run in a fresh folder.
/// </summary>
public class ProgramTests
{
    /// <summary>
    /// Passing a null locale leaves LC_ALL as the test process has it.
    /// </summary>
    internal static (string Output, string Folder) Start(string programFolder, params string[] switches) => Start(programFolder, null, switches);

    /// <summary>
    /// Runs the program with LC_ALL set to locale, unless it is null.
    /// </summary>
    internal static (string Output, string Folder) Start(string programFolder, string locale, string[] switches)
    {
        // The folder is returned to the caller and never deleted, so CSV files from one run cannot
        // be mistaken for another's.
        string folder = Directory.CreateTempSubdirectory("3245Acalibration-").FullName;

        // Only standard output is redirected, so anything the program writes to standard error is
        // invisible to the asserts.
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true };
        if (locale != null)
            start.Environment["LC_ALL"] = locale;
        start.ArgumentList.Add(Path.Combine(programFolder, "3245Acalibration.dll"));
        foreach (string s in switches)
            start.ArgumentList.Add(s);

        using var process = Process.Start(start);
        // Reading to the end before WaitForExit keeps the child from blocking on a full output
        // pipe.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();

        return (output, folder);
    }

    static string Run(params string[] switches) => Start(AppContext.BaseDirectory, switches).Output;

    [Fact]
    public void HelpListsEveryParameterWithItsDefault()
    {
        string output = Run("/?");

        Assert.Contains("GPIB3245 - GPIB address of 3245A source (default 9)", output);
        Assert.Contains("NPLC - 3458A NPLC (default 100)", output);
        Assert.Contains("CALTYPE - Calibration type (default DCV) (allowable values DCV,DCI,BOTH)", output);
        Assert.Contains("METERRESPONSEALLOWANCEPERCENT - Wait time slack for meter reading to complete in % (default 50)", output);
        Assert.Contains("Examples:", output);
        Assert.Contains("Notes:", output);
        Assert.DoesNotContain("*** Channel", output);
    }

    [Theory]
    [InlineData("/FOO", "unknown parameter 'FOO'")]
    [InlineData("A/B=C", "invalid argument 'A/B=C'")]
    [InlineData("/NPLC=X", "invalid value 'X' for argument 'NPLC'")]
    [InlineData("/RUNCALIBRATION /CALTYPE=DCI", "Sorry, cannot calibrate DCI alone")]
    public void BadCommandLineIsReportedWithTheHelpAndNothingRuns(string commandLine, string message)
    {
        // Splitting on spaces turns "/RUNCALIBRATION /CALTYPE=DCI" into two switches, while the
        // other cases stay one argument each.
        string output = Run(commandLine.Split(' '));

        Assert.Contains("*** Exception - " + message + " ***", output);
        Assert.Contains("GPIB3245 - GPIB address of 3245A source (default 9)", output);
        // The absence of "*** Channel" is what shows that no instrument work began.
        Assert.DoesNotContain("*** Channel", output);
    }

    [Fact]
    public void DefaultRunConnectsPassesTheSmokeTestAndReports()
    {
        string output = Run("/SETTLETIMEINMS=0", "/NPLC=1");

        Assert.Contains("Found instrument 'HP3245A' on GPIB address '9'", output);
        Assert.Contains("Found instrument 'HP3458A' on GPIB address '22'", output);
        Assert.Contains("DMM NPLC 1 sent", output);
        Assert.Contains("*** passed smoke tests ***", output);
        Assert.DoesNotContain("*** performance tests ***", output);
        // The stub always answers LINE? with 50, so the variation must be 0.
        Assert.Contains("line frequency variation,0", output);
        Assert.Contains("no of delayed waits was 0", output);
        Assert.Contains("*** Connection closed ***", output);
    }

    [Fact]
    public void RunAllChecksCalibratesAndWritesEverySectionToTheCsv()
    {
        var (output, folder) = Start(AppContext.BaseDirectory, "/RUNALL", "/RESOLUTION=HIGH", "/SETTLETIMEINMS=0", "/NPLC=1", "/TITLE=all");

        Assert.Contains("*** passed smoke tests ***", output);
        // Default DCV calibration: the stub ends after its 47th voltage point, so exactly 47
        // output lines carry "SRC CAL VALUE ".
        Assert.Equal(47, output.Split('\n').Count(line => line.Contains("SRC CAL VALUE ")));
        Assert.Contains("*** channel A/DCV is calibrated ***", output);
        Assert.Contains("*** Connection closed ***", output);
        Assert.DoesNotContain("is in range FALSE", output);

        // The CSV is named and headed by the TITLE upper-cased: "all" gives ALL.csv with "ALL" on
        // its first line.
        string[] csv = File.ReadAllLines(Path.Combine(folder, "ALL.csv"));

        Assert.Equal("ALL", csv[0]);
        Assert.Equal(10, RowsOf(csv, "performance results DCV"));
        Assert.Equal(10, RowsOf(csv, "performance results DCV (sorted by target value)"));
        Assert.Equal(45, RowsOf(csv, "pre calibration results DCV"));
        Assert.Equal(47, RowsOf(csv, "calibration results"));
        Assert.Equal(45, RowsOf(csv, "post calibration results DCV"));
        Assert.Equal(45, RowsOf(csv, "post calibration results DCV (sorted by target value)"));
    }

    [Fact]
    public void DciPerformanceCheckTakesTheManualsLimitsOnThe100mARange()
    {
        string output = Run("/RUNPERFORMANCECHECK", "/CALTYPE=DCI", "/RESOLUTION=HIGH", "/SETTLETIMEINMS=0", "/NPLC=1");

        // The stub meter returns the source output unchanged when both functions match, so each
        // result equals its target.
        Assert.Contains("target 1E-01A result 1E-01A target accuracy 23500nA", output);
        Assert.Contains("target 5E-02A result 5E-02A target accuracy 13400nA", output);
    }

    [Fact]
    public void ReadingsAreTakenWithADecimalPointUnderACommaDecimalLocale()
    {
        // Under de_DE the decimal separator is a comma. The stub's "36.5" must still read and
        // print with a point, and 0.625 V must show as 6.25E-01.
        string output = Start(AppContext.BaseDirectory, "de_DE.UTF-8", new[] { "/RUNPERFORMANCECHECK", "/RESOLUTION=HIGH", "/SETTLETIMEINMS=0", "/NPLC=1" }).Output;

        Assert.Contains("TEMP? 36.500000", output);
        Assert.Contains("target 6.25E-01V result 6.25E-01V", output);
        Assert.DoesNotContain("is in range FALSE", output);
    }

    [Fact]
    public void ConfigFileSetsSwitchesAndTheLogDirectoryAndTheCommandLineWins()
    {
        // A private copy of the program, so the config file written beside its dll affects no
        // other test.
        string programFolder = Directory.CreateTempSubdirectory("3245Acalibration-program-").FullName;
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
            File.Copy(file, Path.Combine(programFolder, Path.GetFileName(file)));
        string logFolder = Directory.CreateDirectory(Path.Combine(programFolder, "logs")).FullName;
        File.WriteAllText(Path.Combine(programFolder, "3245Acalibration.dll.config"),
            "<configuration><appSettings>" +
            "<add key=\"log-directory\" value=\"" + logFolder + "\" />" +
            "<add key=\"TITLE\" value=\"from config\" />" +
            "<add key=\"NPLC\" value=\"10\" />" +
            "</appSettings></configuration>");

        // The config sets NPLC=10 but the command line gives 1, and "DMM NPLC 1 sent" shows the
        // command line won. TITLE still comes from the config, giving "FROM CONFIG.csv".
        var (output, folder) = Start(programFolder, "/RUNPERFORMANCECHECK", "/RESOLUTION=HIGH", "/SETTLETIMEINMS=0", "/NPLC=1");

        Assert.True(File.Exists(Path.Combine(folder, "FROM CONFIG.csv")));
        Assert.Contains("DMM NPLC 1 sent", output);
        // Exactly one log file must appear in the configured log directory.
        Assert.Single(Directory.GetFiles(logFolder, "3245Acalibration - *.log"));
    }

    /// <summary>
    /// Counts the rows below the heading that follows a section's title, up to the next blank line.
    /// </summary>
    static int RowsOf(string[] csv, string title)
    {
        int heading = Array.IndexOf(csv, title) + 1;
        // Example: a title at index 5 with its "value #," heading at 7 and rows 8 to 17 before a
        // blank line counts 10. With no heading below the title, indexing runs past the array and
        // throws.
        while (!csv[heading].StartsWith("cal type,") && !csv[heading].StartsWith("value #,"))
            heading++;

        return csv.Skip(heading + 1).TakeWhile(line => line.Length > 0).Count();
    }
}
