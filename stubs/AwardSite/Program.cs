// Stand-in for the airline's award site, which cannot be reached from here: a small HTTP server on
// this machine. It serves the award search form and computes each calendar from the form's values.
// It answers for any host name, so the program keeps the site's own URLs and reaches it through
// http_proxy=http://localhost:PORT. Start it with the port (8080 when none is given).
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace AwardSite
{
    static class Program
    {
        static String input(String type, String id, String value = "")
        {
            return $"<input type=\"{type}\" id=\"{id}\" name=\"{id}\" value=\"{value}\">";
        }

        static String select(String id, String options)
        {
            return $"<select id=\"{id}\" name=\"{id}\">{options}</select>";
        }

        static readonly String form = "<form action=\"/awards/calendar.do\">"
            + input("text", "departureCity_0") + input("text", "destinationCity_0")
            + input("text", "departureDate_0") + input("text", "departureDate_1")
            + input("checkbox", "flexDates", "on")
            + select("passengers", String.Concat(Enumerable.Range(1, 6).Select(n => $"<option value=\"{n}\">{n}</option>")))
            + select("cabinChoice_award", "<option value=\"coach\">Coach</option><option value=\"first\">First class</option>")
            + input("submit", "Go", "Go") + "</form>";

        static bool date(String text, out DateTime date)
        {
            return DateTime.TryParseExact(text, "M/d/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }

        /// <summary>
        /// Rows of seven cells, Sunday first. A day has (day mod 4) award seats; days before the date
        /// searched for have none on offer, and a price is empty when the passengers exceed the seats.
        /// </summary>
        static String calendar(String id, DateTime searched, int passengers, int miles)
        {
            var lead = (int)new DateTime(searched.Year, searched.Month, 1).DayOfWeek;
            var days = DateTime.DaysInMonth(searched.Year, searched.Month);
            var html = new StringBuilder($"<table><tbody id=\"{id}\">");
            for (int i = 0; i < (lead + days + 6) / 7 * 7; i++)
            {
                var day = i - lead + 1;
                html.Append(i % 7 == 0 ? "<tr><td>" : "<td>");
                if (day < 1 || day > days)
                { html.Append("<span></span>"); }
                else if (day < searched.Day)
                { html.Append($"<div class=\"na\"><span>{day}</span></div>"); }
                else
                { html.Append($"<a href=\"#\"><span>{day}</span><span>{(passengers > day % 4 ? "" : (passengers * miles).ToString())}</span></a>"); }
                html.Append(i % 7 == 6 ? "</td></tr>" : "</td>");
            }
            return html.Append("</tbody></table>").ToString();
        }

        static String results(NameValueCollection query)
        {
            String from = query["departureCity_0"], to = query["destinationCity_0"];
            if (!new[] { from, to }.All(code => code?.Length == 3 && code.All(Char.IsLetter))
                || String.Equals(from, to, StringComparison.OrdinalIgnoreCase))
            { return "<p>Please give two different three-letter airports.</p>"; }
            if (!date(query["departureDate_0"], out var depart) || !date(query["departureDate_1"], out var back))
            { return "<p>Please give the dates as month/day/year.</p>"; }
            if (query["flexDates"] == null || !int.TryParse(query["passengers"], out var passengers))
            { return "<p>Please tick flexible dates and choose the passengers.</p>"; }
            var miles = query["cabinChoice_award"] == "first" ? 50000 : 25000;
            return "<h1>SkyMiles Award Travel Calendar</h1>"
                + calendar("cal_0_data", depart, passengers, miles) + calendar("cal_1_data", back, passengers, miles);
        }

        static public void Main(String[] args)
        {
            var prefix = "http://+:" + (args.Length > 0 ? args[0] : "8080") + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Award site listening on " + prefix);
            while (true)
            {
                var context = listener.GetContext();
                var page = context.Request.Url.AbsolutePath == "/awards/home.do" ? form : results(context.Request.QueryString);
                var bytes = Encoding.UTF8.GetBytes("<!DOCTYPE html><html><body>" + page + "</body></html>");
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
            }
        }
    }
}
