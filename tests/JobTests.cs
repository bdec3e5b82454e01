/*
 * End-to-end tests that start the award-site server and the search program as separate dotnet
 * processes, feed the program scripted answers on standard input, and check the CSV files it
 * writes. run finds a free loopback port, points the program at the server through http_proxy, and
 * waits for the server's first output line before starting the program. assertMonths builds the
 * expected lines for this month and the next eleven and compares them with the files in the work
 * folder.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Xunit;

public class JobTests
{
    static readonly String bin = AppContext.BaseDirectory;

    static Process start(String dll, String arguments, String folder, int port, String culture = null)
    {
        var info = new ProcessStartInfo("dotnet", $"\"{Path.Combine(bin, dll)}\" {arguments}")
        { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = folder };
        info.Environment["http_proxy"] = $"http://localhost:{port}";
        if (culture != null)
        {
            info.Environment["LC_ALL"] = culture;
        }
        return Process.Start(info);
    }

    /// <summary>Runs the program as a user does, against the award-site stand-in on a free port.</summary>
    static String run(String input, String folder, String culture = null)
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        // The port is released here so that the server process can bind it.
        free.Stop();
        using var site = start("AwardSite.dll", port.ToString(), bin, port);
        try
        {
            // Waits for the listening line, so the program's first request finds the server up.
            site.StandardOutput.ReadLine();
            using var program = start("DeltaRewardsSearchInF.dll", "", folder, port, culture);
            // Output is read asynchronously before input is written, so a full output pipe cannot
            // block the program while the test is still writing.
            var output = program.StandardOutput.ReadToEndAsync();
            program.StandardInput.Write(input);
            program.StandardInput.Close();
            if (!program.WaitForExit(90000))
            {
                program.Kill(true);
            }
            return output.Result;
        }
        finally
        {
            site.Kill(true);
        }
    }

    /// <summary>
    /// Both files of this month and the eleven after it, and no others: one line a day, days
    /// before today "na", every other day priced by price(day).
    /// </summary>
    static void assertMonths(String folder, Func<int, String> price, CultureInfo culture = null)
    {
        var names = new List<String>();
        for (int i = 0; i < 12; i++)
        {
            // Only the first month starts today; later months start on day 1, so their lines are
            // never "na" by date.
            var start = i == 0 ? DateTime.Today : new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(i);
            var lines = Enumerable.Range(1, DateTime.DaysInMonth(start.Year, start.Month))
                .Select(day => new DateTime(start.Year, start.Month, day).ToString("d", culture) + "," + (day < start.Day ? "na" : price(day)));
            foreach (var side in new[] { "depart", "return" })
            {
                names.Add($"{start:yyyy-MM}-{side}.csv");
                Assert.Equal(lines, File.ReadAllLines(Path.Combine(folder, names.Last())));
            }
        }
        Assert.Equal(names.Order(), Directory.GetFiles(folder).Select(Path.GetFileName).Order());
    }

    static String folder()
    {
        return Directory.CreateTempSubdirectory().FullName;
    }

    [Fact]
    public void TwelveMonthSearchIsSavedAfterAutoCloseInADayFirstCulture()
    {
        var work = folder();
        run("yes\nATL\nLAX\n2\ny\n", work, "en-GB");
        // Two first-class passengers at 50000 miles each give 100000 when day mod 4 is at least 2
        // (day 6), and "na" otherwise (day 5 has one seat).
        assertMonths(work, day => day % 4 < 2 ? "na" : "100000", new CultureInfo("en-GB"));
    }

    [Fact]
    public void WrongAnswersAskAgainAndFailedSearchesStartOver()
    {
        var work = folder();
        // Auto close gets "Y" and an empty line before "no"; the next two searches ask for nine
        // passengers and for the same airport twice, so each question appears three times.
        var output = run("Y\n\nno\nATL\nLAX\n9\nn\nATL\nATL\n1\nn\nATL\nLAX\n1\nn\n", work);
        foreach (var question in new[] { "Auto close windows? ", "From airport: ", "To airport: ", "Passengers: ", "First class? " })
        {
            Assert.Equal(3, output.Split(question).Length - 1);
        }
        // One coach passenger costs 25000 on any day with a seat, and day 4 has none.
        assertMonths(work, day => day % 4 < 1 ? "na" : "25000");
    }
}
