using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace DorriZa.Tests
{
    /// <summary>
    /// Runs the built program as the scheduler does, with stubs/DorriZa.dll.config beside it,
    /// against stubs/sqlserver.py and stubs/invitations_api.py, which each test starts and stops.
    /// </summary>
    public class JobTests : IDisposable
    {
        const string Old = "2020-01-01 00:00:00";
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        static readonly XDocument Config = XDocument.Load(Path.Combine(Root, "stubs", "DorriZa.dll.config"));
        static readonly string ConnectionString = Config.Descendants("add").First().Attribute("connectionString").Value + "Pooling=false;";
        /// <summary>
        /// Stamps returns lists in this order and the tests index them. Index 2 is
        /// [elh].[Henvendelser], and indexes below 2 are the Velkomstbrev tables.
        /// </summary>
        static readonly string[] Tables = { "[elh].[Velkomstbrev]", "[fiber].[Velkomstbrev]", "[elh].[Henvendelser]", "[fiber].[Henvendelser]" };
        // Velkomstbrev rows; the Henvendelser tables get those with Privat and an Email that is not
        // empty. The service refuses "ugyldig".
        static readonly (string Name, string Email, bool Privat, string Stamp)[] Rows =
        {
            ("Bo B", "bo@example.dk", true, null), ("Bo A", "bo@example.dk", true, null), ("Bo C", "bo@example.dk", true, Old),
            ("Cy", "cy@example.dk", true, null), ("Firma", "firma@example.dk", false, null), ("Tom", "", true, null), ("Old", "old@example.dk", true, Old),
            (null, null, true, null), ("Ugyldig", "ugyldig", true, null),
        };
        readonly Process sql;
        Process api;

        /// <summary>
        /// The copy overwrites any earlier one and lands in the directory Run uses as the program's
        /// working directory.
        /// </summary>
        static JobTests() => File.Copy(Path.Combine(Root, "stubs", "DorriZa.dll.config"), Path.Combine(AppContext.BaseDirectory, "DorriZa.dll.config"), true);

        public JobTests()
        {
            // For a string like "Server=host,port;..." the piece at index 1 after splitting on
            // commas and semicolons is the port.
            sql = StandIn(int.Parse(ConnectionString.Split(',', ';')[1]), "sqlserver.py", Path.Combine(Root, "src", "Workspace.sql"));
            api = Api(Setting("password"));
            // The row with a null Email passes this filter, since null is not "". The Henvendelser
            // insert leaves @privat out of its column list.
            foreach (var table in Tables)
                foreach (var row in table.EndsWith("[Velkomstbrev]") ? Rows : Rows.Where(r => r.Privat && r.Email != ""))
                    Execute($"INSERT INTO [Workspace].{table} VALUES (@name, @email, {(table.EndsWith("[Velkomstbrev]") ? "@privat, " : "")}@stamp)",
                        ("@name", row.Name), ("@email", row.Email), ("@privat", row.Privat), ("@stamp", row.Stamp));
        }

        /// <summary>
        /// Single throws if the key is absent or appears twice.
        /// </summary>
        static string Setting(string key) => Config.Descendants("add").Single(add => (string)add.Attribute("key") == key).Attribute("value").Value;

        /// <summary>
        /// The service gets key, secret, username and a password that a test may set unlike the
        /// configured one, followed by any stopAfter values.
        /// </summary>
        static Process Api(string password, params string[] stopAfter) =>
            StandIn(new Uri(Setting("authUrl")).Port, "invitations_api.py", new[] { Setting("api_key"), Setting("secret"), Setting("username"), password }.Concat(stopAfter).ToArray());

        static Process StandIn(int port, string script, params string[] arguments)
        {
            // The command line is script, port, then the arguments. Standard output stays unread
            // until Run kills the process.
            var process = Process.Start(new ProcessStartInfo("python3", arguments.Prepend(port.ToString()).Prepend(Path.Combine(Root, "stubs", script)))
                { RedirectStandardOutput = true, RedirectStandardError = true });
            process.BeginErrorReadLine();
            // Failed connects are retried 100 times, 100 ms apart. The 101st SocketException no
            // longer matches the filter and escapes, failing the test.
            for (var tries = 0; ; tries++)
            {
                try { new TcpClient("127.0.0.1", port).Dispose(); return process; }
                catch (SocketException) when (tries < 100) { Thread.Sleep(100); }
            }
        }

        /// <summary>
        /// Each call opens its own connection. Null parameter values become DBNull, and every
        /// column is read back as a string, or null for DBNull.
        /// </summary>
        static List<string[]> Execute(string text, params (string Name, object Value)[] parameters)
        {
            using (var conn = new SqlConnection(ConnectionString))
            using (var command = new SqlCommand(text, conn))
            {
                conn.Open();
                foreach (var (name, value) in parameters)
                    command.Parameters.AddWithValue(name, value ?? DBNull.Value);
                var rows = new List<string[]>();
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? null : reader.GetString(i)).ToArray());
                return rows;
            }
        }

        /// <summary>Each table's rows as Email and stamp, in the order they were seeded.</summary>
        static List<(string Email, string Stamp)>[] Stamps() =>
            Tables.Select(table => Execute($"SELECT * FROM [Workspace].{table}").Select(row => (row[1], row.Last())).ToList()).ToArray();

        /// <summary>Runs the program; gives what it printed and the invitations that invitations_api.py took.</summary>
        (string, List<JObject>) Run(int exitCode, params string[] arguments)
        {
            // The working directory is where the copied config sits.
            using (var program = Process.Start(new ProcessStartInfo("dotnet", arguments.Prepend("DorriZa.dll")) { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true }))
            {
                // Output is read to the end before WaitForExit, so a full pipe cannot stall the
                // program.
                var output = program.StandardOutput.ReadToEnd().Trim();
                program.WaitForExit();
                Assert.Equal(exitCode, program.ExitCode);
                // Killing the service ends its output, which holds one JSON invitation per line.
                api.Kill();
                return (output, api.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(JObject.Parse).ToList());
            }
        }

        /// <summary>
        /// Passes only if the program exits 0, prints exactly the message, sends nothing and
        /// changes no stamp.
        /// </summary>
        void AssertNothingDone(string message, params string[] arguments)
        {
            var before = Stamps();
            var (output, sent) = Run(0, arguments);
            Assert.Equal(message, output);
            Assert.Empty(sent);
            Assert.Equal(before, Stamps());
        }

        public void Dispose()
        {
            foreach (var process in new[] { sql, api })
            {
                // Run may already have killed api.
                if (!process.HasExited) process.Kill();
                process.WaitForExit();
            }
        }

        /// <summary>
        /// The first case passes no arguments, so the params array is empty.
        /// </summary>
        [Theory]
        [InlineData("Kald til program mangler TP template navn (kort navn)")]
        [InlineData("TP template navn skal være NyKundeEl, NyKundeFiber, HenvendelseEl eller HenvendelseFiber", "Foo")]
        public void WrongArgumentsPrintTheirMessageAndDoNothing(string message, params string[] arguments) => AssertNothingDone(message, arguments);

        [Fact]
        public void RefusedTokenSendsAndStampsNothing()
        {
            // The replacement service expects a password the program does not have. The program
            // then prints nothing, exits 0 and touches no row.
            api.Kill();
            api.WaitForExit();
            api = Api("another-password");
            AssertNothingDone("", "NyKundeEl");
        }

        [Fact]
        public void SendThatThrowsStillStampsTheAddressesSentBeforeIt()
        {
            api.Kill();
            api.WaitForExit();
            api = Api(Setting("password"), "1");
            // The second send gets no answer, so the program ends on the unhandled exception (134).
            var (_, sent) = Run(134, "HenvendelseEl");
            Assert.Single(sent);
            // Only rows stamped during this run count. Rows still null or still at Old are
            // excluded.
            Assert.Equal(new[] { "bo@example.dk" }, Stamps()[2].Where(row => row.Stamp != null && row.Stamp != Old).Select(row => row.Email).Distinct());
        }

        [Theory]
        [InlineData("NyKundeEl", 0, "58f9b9c7063ea20a0cb10c5f", "El", 5)]
        [InlineData("NyKundeFiber", 1, "5ddcfca6dcec84000128e9fd", "Fiber", 14)]
        [InlineData("HenvendelseEl", 2, "62133ee4f9fe7e09e87cad80", "El", null)]
        [InlineData("HenvendelseFiber", 3, "62133ee4f9fe7e09e87cad80", "Fiber", null)]
        public void TemplateInvitesEachAddressOnceAndStampsItsRows(string template, int table, string templateId, string tag, int? days)
        {
            var before = Stamps();
            var (output, sent) = Run(0, template);
            Assert.Equal("", output);
            // Sorting by email makes the check independent of send order.
            var bodies = sent.OrderBy(invitation => (string)invitation["body"]["consumerEmail"]).Select(invitation => (JObject)invitation["body"]).ToList();
            // One invitation per address. Non-private, empty, null and refused addresses send
            // nothing, as does the address whose only row already has a stamp.
            Assert.Equal(new[] { ("bo@example.dk", "Bo A"), ("cy@example.dk", "Cy") }, bodies.Select(body => ((string)body["consumerEmail"], (string)body["consumerName"])));
            Assert.All(sent, invitation => Assert.Equal(Setting("businessUnitID"), (string)invitation["businessUnitId"]));
            foreach (var body in bodies)
            {
                var review = body["serviceReviewInvitation"];
                // Property order is checked as well as names.
                Assert.Equal(new[] { "consumerEmail", "referenceNumber", "consumerName", "serviceReviewInvitation" }, body.Properties().Select(p => p.Name));
                Assert.Equal((string)body["consumerEmail"], (string)body["referenceNumber"]);
                Assert.Equal(templateId, (string)review["TemplateId"]);
                Assert.Equal(new[] { tag }, review["Tags"].ToObject<string[]>());
                // With no day count the preferred send time must be DateTime.MinValue. Otherwise
                // it is today plus the days, e.g. today plus 14 for NyKundeFiber.
                Assert.Equal(days == null ? DateTime.MinValue : DateTime.Today.AddDays(days.Value), ((DateTime)review["PreferredSendTime"]).Date);
                Assert.Equal("http://trustpilot.com", (string)review["RedirectUri"]);
            }

            // Every row of a sent address is stamped, but a Henvendelser row keeps an earlier stamp.
            var after = Stamps();
            for (var t = 0; t < Tables.Length; t++)
                for (var r = 0; r < before[t].Count; r++)
                {
                    var (email, stamp) = before[t][r];
                    // A row is expected to be stamped today only if it is in the tested table,
                    // holds a sent address, and is either unstamped or in a Velkomstbrev table.
                    // For example, the third row with Old in table 0 is restamped, while the same
                    // row in table 2 keeps Old. Every other row must be unchanged.
                    if (t == table && (email == "bo@example.dk" || email == "cy@example.dk") && (stamp == null || t < 2))
                        Assert.Equal(DateTime.Today, DateTime.Parse(after[t][r].Stamp).Date);
                    else
                        Assert.Equal(before[t][r], after[t][r]);
                }
        }
    }
}
