/*
 * Sends review invitations for the one template named on the command line, reading pending
 * recipients from a SQL Server table and stamping the ones the service accepted. Main checks the
 * argument, builds the shared ServiceReview, opens one connection and picks a matching select and
 * update pair. InviteAndStamp then gets a token, reads the rows, posts one invitation per address
 * through SendInvitation and finally updates each accepted address. The token and the
 * ServiceReview sit in static fields read by the other methods, so GetAccessToken has to succeed
 * before any invitation is posted.
 */
using DorriZa.Model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace DorriZa
{
    class Program
    {
        #region "Properties"
        private static string api_key = ConfigurationManager.AppSettings["api_key"];
        private static string secret = ConfigurationManager.AppSettings["secret"];
        /// <summary>
        /// Computed at class load: api_key and secret are joined by a colon and Base64-encoded for
        /// an HTTP Basic header. For example, key k and secret s are encoded as the text "k:s".
        /// </summary>
        private static string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(api_key+":"+secret));
        private static string username = ConfigurationManager.AppSettings["username"];
        private static string password = ConfigurationManager.AppSettings["password"];
        private static string authUrl = ConfigurationManager.AppSettings["authUrl"];
        private static string businessUnitID = ConfigurationManager.AppSettings["businessUnitID"];
        private static string baseUrl = "https://api.trustpilot.com/v1/private/business-units/" + businessUnitID;
        /// <summary>
        /// Cached token. It stays null until GetAccessToken gets one, and SendInvitation puts it in
        /// the Bearer header.
        /// </summary>
        private static string accessToken = null;
        /// <summary>
        /// Assigned once in Main before InviteAndStamp runs. Each Costumer built in the loop points
        /// to it.
        /// </summary>
        public static ServiceReview serviceReview = null;
        #endregion

        static void Main(string[] args)
        {
            // Exactly one argument, the template short name, is required. Otherwise a message is
            // printed and the program exits before opening the database.
            if (args.Count() != 1)
            {
                Console.WriteLine("Kald til program mangler TP template navn (kort navn)");
                return;
            }
            // Case-sensitive check against the four names that ServiceReview and the query
            // branches below handle. This guarantees commandSelect and commandUpdate are both
            // assigned.
            if (!args[0].Equals("NyKundeEl") && !args[0].Equals("NyKundeFiber") && !args[0].Equals("HenvendelseEl") && !args[0].Equals("HenvendelseFiber"))
            {
                Console.WriteLine("TP template navn skal være NyKundeEl, NyKundeFiber, HenvendelseEl eller HenvendelseFiber");
                return;
            }
            serviceReview = new ServiceReview(args[0]);

            // The connection string is the Workspace entry of the config file. The one connection
            // serves both the reader and the later updates.
            SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["Workspace"].ConnectionString);
            conn.Open();

            SqlCommand commandSelect = null;
            SqlCommand commandUpdate = null;


            if(args[0].Equals("NyKundeEl"))
            {
                // Email > '' excludes both NULL and empty addresses. GROUP BY gives one row per
                // address, and MIN picks a single name when several rows share it.
                commandSelect = new SqlCommand("SELECT MIN([Navn]) Navn, [Email] FROM [Workspace].[elh].[Velkomstbrev] WHERE Email > '' AND Privat = 1 AND InvitationSent IS NULL GROUP BY [Email]", conn);
                // Stamps every row carrying that address, so duplicate rows are all marked
                // together.
                commandUpdate = new SqlCommand("UPDATE [Workspace].[elh].[Velkomstbrev] SET InvitationSent = GETDATE() WHERE [Email] = @email", conn);
            }
            if (args[0].Equals("NyKundeFiber"))
            {
                commandSelect = new SqlCommand("SELECT MIN([Navn]) Navn, [Email] FROM [Workspace].[fiber].[Velkomstbrev] WHERE Email > '' AND Privat = 1 AND InvitationSent IS NULL GROUP BY [Email]", conn);
                commandUpdate = new SqlCommand("UPDATE [Workspace].[fiber].[Velkomstbrev] SET InvitationSent = GETDATE() WHERE [Email] = @email", conn);
            }
            if (args[0].Equals("HenvendelseEl"))
            {
                // No address filter here, so all rows with a NULL email form one group.
                // InviteAndStamp skips that group.
                commandSelect = new SqlCommand("SELECT MIN([Name]) Navn, [Email] FROM [Workspace].[elh].[Henvendelser] WHERE Invited IS NULL GROUP BY [Email]", conn);
                // Invited IS NULL keeps the stamps of rows that were invited in an earlier run.
                commandUpdate = new SqlCommand("UPDATE [Workspace].[elh].[Henvendelser] SET Invited = GETDATE() WHERE [Email] = @email AND Invited IS NULL", conn);
            }
            if (args[0].Equals("HenvendelseFiber"))
            {
                commandSelect = new SqlCommand("SELECT MIN([Name]) Navn, [Email] FROM [Workspace].[fiber].[Henvendelser] WHERE Invited IS NULL GROUP BY [Email]", conn);
                commandUpdate = new SqlCommand("UPDATE [Workspace].[fiber].[Henvendelser] SET Invited = GETDATE() WHERE [Email] = @email AND Invited IS NULL", conn);
            }

            // The parameter is created once with a dummy value. InviteAndStamp reuses it through
            // Parameters[0] and overwrites the value for each address.
            commandUpdate.Parameters.AddWithValue("@email", "abc");

            // Blocks Main until all sends and updates are done. An exception thrown inside
            // surfaces here wrapped in an AggregateException.
            InviteAndStamp(username, password, conn, commandSelect, commandUpdate).Wait();          

            conn.Close();
            
        }

        private static async Task<int> InviteAndStamp(string username, string password, SqlConnection conn, SqlCommand commandSelect, SqlCommand commandUpdate)
        {
            // If no token comes back, no rows are read and the method just returns 0.
            accessToken = await GetAccessToken(username, password);
            List <string> sentEmails = new List<string>();
            if (accessToken != null)
            {

                try
                {
                    using (SqlDataReader reader = commandSelect.ExecuteReader())
                    { 
                        while (reader.Read())
                        {
                            // A NULL name is passed on as null and, like other nulls, drops out of
                            // the JSON.
                            String name = reader.IsDBNull(0) ? null : reader.GetString(0);
                            // A NULL address gets no invitation.
                            if (reader.IsDBNull(1))
                                continue;
                            String email = reader.GetString(1);
                            var costumer = new Costumer(email, name, serviceReview);
                            // Ignoring nulls removes unset fields such as replyTo and the sender
                            // fields.
                            var costumerSerialized = JsonConvert.SerializeObject(costumer, new JsonSerializerSettings
                            {
                                NullValueHandling = NullValueHandling.Ignore,
                            });
                            // Invitations are sent one at a time, in reader order.
                            // Addresses are collected here and updated only after the reader closes.
                            // Without MARS, the connection cannot run the update while the reader is
                            // open. An address that the service refuses is left for the next run.
                            if (SendInvitation(costumerSerialized).Result != null)
                                sentEmails.Add(email);
                        }
                        reader.Close();
                    }
                }
                finally
                {
                    // Rows are stamped only after the loop, also when a send threw partway.
                    foreach (string item in sentEmails)
                    {
                        // Parameters[0] is the @email parameter added in Main. Only its value
                        // changes for each address.
                        commandUpdate.Parameters[0].Value = item;
                        commandUpdate.ExecuteNonQuery();
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Posts one serialized Costumer with the cached token. A new HttpClient is created and
        /// disposed for each call.
        /// </summary>
        private static async Task<string> SendInvitation(string costumerSerialized)
        {
            using (var client = new HttpClient())
            {
                client.BaseAddress = new Uri(baseUrl);
                // The invitationUrl setting is a format string whose {0} receives businessUnitID.
                // The result must be an absolute URI, because new Uri is given no base here.
                string invitationUrl = string.Format(ConfigurationManager.AppSettings["invitationUrl"], businessUnitID);

                var requestMessage = new HttpRequestMessage()
                {
                    Method = HttpMethod.Post,
                    Content = new StringContent(costumerSerialized, Encoding.UTF8, "application/json"),
                    RequestUri = new Uri(invitationUrl)
                };

                requestMessage.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

                // A network failure throws here instead of yielding null. It leaves the reader
                // loop and reaches the finally block in InviteAndStamp.
                var response = await client.SendAsync(requestMessage);
       
                // Returns the request's text, not the response, or null when the service answers
                // with an error status.
                return response.IsSuccessStatusCode ? requestMessage.ToString() : null;
            }
        }

        /// <summary>
        /// Requests a token with the password grant only when none is cached. Later calls return
        /// the cached value without a request.
        /// </summary>
        private static async Task<string> GetAccessToken(string username, string password)
        {
            if (accessToken == null)
            {
                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri(authUrl);
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(
                        new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/x-www-form-urlencoded"));
                    // The client key and secret go in the Basic header, while the user name and
                    // password go in the form body.
                    client.DefaultRequestHeaders.Add("Authorization", "Basic " + encoded);

                    var parameters = new List<KeyValuePair<string, string>>();
                    parameters.Add(new KeyValuePair<string, string>("grant_type", "password"));
                    parameters.Add(new KeyValuePair<string, string>("username", username));
                    parameters.Add(new KeyValuePair<string, string>("password", password));

                    var content = new FormUrlEncodedContent(parameters);

                    // The relative path Token is resolved against authUrl. By URI rules it
                    // replaces the last path segment unless authUrl ends with a slash.
                    var response = await client.PostAsync("Token", content);
                    var content_response = await response.Content.ReadAsStringAsync();

                    dynamic o = JsonConvert.DeserializeObject(content_response);
                    // If the reply has no access_token, this is null and InviteAndStamp sends nothing.
                    accessToken = o.access_token;
                }
            }
            return accessToken;
        }
    }
}
