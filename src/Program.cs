/*
 * Runs an interactive award-fare search in Internet Explorer through WatiN and saves the results
 * as CSV files. It asks for the route, passenger count and cabin, then fills in the search form
 * once for each of 12 start dates. From each result page it reads the departure and return
 * calendars as (date, price-or-"na") pairs. Main repeats the whole search, including the
 * questions, until one full pass succeeds. It then writes each month's two calendars to a depart
 * file and a return file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using WatiN.Core;
using System.Text.RegularExpressions;

namespace DeltaRewardsSearchInF
{
    static partial class Program
    {
        /// <summary>
        /// Asks again until the reply exactly matches one of the listed lowercase words. "y",
        /// "yes", "t" or "true" gives true, and "n", "no", "f" or "false" gives false. Any other
        /// reply, such as "Y", is asked again.
        /// </summary>
        static public bool askBool(String question)
        {
            while (true)
            {
                bool? ans;
                String res = ask(question);
                if ("y" == res || "yes" == res || "t" == res || "true" == res)
                { ans = true; }
                else if ("n" == res || "no" == res || "f" == res || "false" == res)
                { ans = false; }
                else { ans = null; }
                if (null != ans)
                {
                    return ans.Value;
                }
            }
        }

        static public IEnumerable<Tuple<IEnumerable<Tuple<DateTime, String>>, IEnumerable<Tuple<DateTime, String>>>>
            getPriceData(IE ie)
        {
            // These questions run as soon as getPriceData is called, so a retry from Main asks all
            // of them again.
            var from = ask("From airport: ");
            var dest = ask("To airport: ");
            var pass = ask("Passengers: ");
            var firstClass = askBool("First class? ");

            // Builds a month/day/year string from the calendar month and the cell's day text, e.g.
            // March 2024 and "7" gives "3/7/2024", parsed as month/day/year whatever the culture.
            var parseDateFromCal = new Func<DateTime, String, DateTime>
                ((month, day) => DateTime.Parse(month.Month + "/" + day + "/" + month.Year, CultureInfo.InvariantCulture));
            // Builds 12 start dates: today, then the first day of each of the next 11 months. If
            // today is day 15 of month 3, the list is that day, followed by day 1 of months 4
            // through 12 and months 1 and 2 of the next year.
            var dates = Enumerable.Range(0, 12)
                .SelectMany(i => {
                        switch (i)
                        {
                            case 0:
                                return new DateTime[] { DateTime.Today };
                            default:
                                return new DateTime[] { new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(i) };
                        }
                    });
            // Returns one pair per calendar cell. A cell whose first child is a Div with class
            // "na", or a Link with an empty second span, yields "na". Any other Link yields that
            // second span's text as the price. Cells of any other kind are dropped. ToList reads
            // the cells while this page is still loaded.
            var extractCalData =
                new Func<DateTime, WatiN.Core.TableBody, IEnumerable<Tuple<DateTime, String>>>
                    ((month, table) => 
                        table.TableCells.Select(cell => {
                            var v = cell.Children().First();
                            if ((v is Div) && string.Equals(((Div)v).ClassName, "na"))
                            {
                                return new Tuple<DateTime, string>(parseDateFromCal(month, ((Div)v).Spans.First().Text), "na");
                            }
                            else if (v is Link)
                            {
                                var lnk = (Link)v;
                                var pday = lnk.Spans.First().Text;
                                var price = lnk.Spans.ElementAt(1).Text;
                                if (string.Equals(price, ""))
                                {
                                    return new Tuple<DateTime, string>(parseDateFromCal(month, pday), "na");
                                }
                                else
                                {
                                    return new Tuple<DateTime, string>(parseDateFromCal(month, pday), price);
                                }
                            }
                            else return null;
                        })
                        .Where(entry => entry != null).ToList());

            // Select is lazy, so the browser only navigates when the result is enumerated, and it
            // does so again on each enumeration. Main enumerates it once with ToList.
            return dates.Select(date => {
                // The "d" format with the invariant culture gives a two-digit month and day and a
                // four-digit year, separated by slashes. The same date goes into both date fields.
                var datestr = date.ToString("d", CultureInfo.InvariantCulture);
                ie.GoTo("http://www.delta.com/awards/home.do?EventId=ENTER_APPLICATION");
                ie.TextField("departureCity_0").Value = from;
                ie.TextField("destinationCity_0").Value = dest;
                ie.TextField("departureDate_0").Value = datestr;
                ie.TextField("departureDate_1").Value = datestr;
                ie.CheckBox("flexDates").Checked = true;
                // Single throws unless exactly one option value equals the typed passenger text.
                // Main catches that and retries.
                ie.SelectList("passengers").Options.Single(arg => string.Equals(arg.Value, pass)).Select();
                if (firstClass)
                {
                    // Choosing the cabin list's second option stands for first class here.
                    ie.SelectList("cabinChoice_award").Options.ElementAt(1).Select();
                }
                ie.Button("Go").Click();
                // Waits up to 60 seconds for the calendar page's heading text.
                ie.WaitUntilContainsText(new Regex("SkyMiles Award Travel Calendar"), 60);

                var departData = extractCalData(date, ie.TableBody("cal_0_data"));
                // Both calendars are parsed with the searched month, so return days get that
                // month's month and year.
                var returnData = extractCalData(date, ie.TableBody("cal_1_data"));

                return new Tuple<IEnumerable<Tuple<DateTime, string>>, IEnumerable<Tuple<DateTime, string>>>
                    (departData, returnData);
            });

        }

        static public void Main()
        {
            var autoClose = askBool("Auto close windows? ");
            var ie = new IE();
            IEnumerable<Tuple<IEnumerable<Tuple<DateTime, String>>, IEnumerable<Tuple<DateTime, String>>>> pdata = null;
            while (true)
            {
                try
                {
                    // Any exception from any of the 12 searches discards the partial results and
                    // restarts the whole search.
                    pdata = getPriceData(ie).ToList();
                    break;
                }
                catch (Exception e)
                {
                    Console.WriteLine("Search failed: " + e.Message);
                }
            }

            if (autoClose)
            {
                ie.Close();
            }

            // Also lazy: each month's two files are created only as Zip reaches that month. The
            // name comes from the first depart entry, so month 4 gives "-04-depart.csv". First
            // throws if the depart list is empty.
            var writers = pdata.Select(tup => {
                    var firstDate = tup.Item1.First().Item1;
                    var month = firstDate.Year.ToString("00") + "-" + firstDate.Month.ToString("00");
                    return Tuple.Create(
                        new Func<String, StreamWriter>
                            (filename => { var output = File.CreateText(filename); output.AutoFlush = true; return output; })
                                (month + "-depart.csv"),
                        new Func<String, StreamWriter>
                            (filename => { var output = File.CreateText(filename); output.AutoFlush = true; return output; })
                                (month + "-return.csv"));
                }
            );

            // Writes one "date,price" line per entry, with the date in the current culture's short
            // format, and closes the stream.
            var displayAndSave = new Action<StreamWriter, IEnumerable<Tuple<DateTime, String>>>
                ((stream, items) =>
                    {
                        foreach (var i in items)
                        {
                            stream.Write(i.Item1.ToShortDateString());
                            stream.Write(",");
                            stream.Write(i.Item2);
                            stream.WriteLine();
                        }
                        stream.Close();
                    });

            // Zip pairs the file pairs with the data pairs in the same order.
            foreach (var quad in writers.Zip(pdata, (files, data) => Tuple.Create(files, data)))
            {
                displayAndSave(quad.Item1.Item1, quad.Item2.Item1);
                displayAndSave(quad.Item1.Item2, quad.Item2.Item2);
            }
        }
    }
}
