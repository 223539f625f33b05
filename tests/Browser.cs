using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web;
using MySql.Data.MySqlClient;
using Xunit;

// The tests share the running site and its database, and one of them rebuilds the database.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FormPlugin_AffiliatePatient.Tests
{
    /// <summary>A page of the running site as a browser holds it: its HTML and the values its form posts.</summary>
    public class Browser
    {
        public const string Form = "Plugins/AffiliateProtocol/AffiliatePatientForm.aspx";
        private static readonly string Root = Environment.GetEnvironmentVariable("SITE_URL") ?? "http://localhost:8080/";
        private static readonly HttpClient Client = new HttpClient();
        // The database server of site/web.config; queries name the plug-in's database soeaffiliatepatient.
        public const string Server = "server=localhost;uid=affiliate;pwd=affiliate;SslMode=None";

        public readonly string Url;
        public readonly string Html;
        private readonly Dictionary<string, string> _Fields = new Dictionary<string, string>();

        private Browser(string url, HttpResponseMessage response)
        {
            Url = url;
            Html = response.Content.ReadAsStringAsync().Result;
            foreach (Match input in Regex.Matches(Html, "<input([^>]*)>"))
            {
                var a = Attributes(input.Groups[1].Value);
                var type = a.ContainsKey("type") ? a["type"] : "text";
                if (a.ContainsKey("name") && type != "submit" && (type != "checkbox" || a.ContainsKey("checked")))
                    _Fields[a["name"]] = a.ContainsKey("value") ? a["value"] : "";
            }
            foreach (Match select in Regex.Matches(Html, "<select([^>]*)>(.*?)</select>", RegexOptions.Singleline))
            {
                var options = Regex.Matches(select.Groups[2].Value, "<option([^>]*)>").Cast<Match>().Select(o => Attributes(o.Groups[1].Value)).ToList();
                var chosen = options.FirstOrDefault(o => o.ContainsKey("selected")) ?? options.First();
                _Fields[Attributes(select.Groups[1].Value)["name"]] = chosen["value"];
            }
            foreach (Match textArea in Regex.Matches(Html, "<textarea([^>]*)>(.*?)</textarea>", RegexOptions.Singleline))
                _Fields[Attributes(textArea.Groups[1].Value)["name"]] = HttpUtility.HtmlDecode(textArea.Groups[2].Value).TrimStart('\r', '\n');
        }

        private static Dictionary<string, string> Attributes(string tag)
        {
            return Regex.Matches(tag, "([\\w-]+)=\"([^\"]*)\"").Cast<Match>()
                .ToDictionary(m => m.Groups[1].Value, m => HttpUtility.HtmlDecode(m.Groups[2].Value));
        }

        public static Browser Get(string path)
        {
            return new Browser(Root + path, Client.GetAsync(Root + path).Result);
        }

        /// <summary>Posts the form back as a click on the button, with the given names and values changed.</summary>
        public Browser Click(string button, params string[] namesAndValues)
        {
            var values = new Dictionary<string, string>(_Fields) { [button] = button };
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                Assert.True(values.ContainsKey(namesAndValues[i]) || namesAndValues[i].EndsWith("chkRemove"), "No field " + namesAndValues[i]);
                values[namesAndValues[i]] = namesAndValues[i + 1];
            }
            return new Browser(Url, Client.PostAsync(Url, new FormUrlEncodedContent(values)).Result);
        }

        public string Value(string name) => _Fields[name];

        public bool Shows(string id) => Html.Contains("id=\"" + id + "\"");

        /// <summary>The text of the label with this ID.</summary>
        public string Text(string id) => HttpUtility.HtmlDecode(Regex.Match(Html, "id=\"" + id + "\">(.*?)</span>").Groups[1].Value);

        /// <summary>The error given for the first field whose client ID matches the pattern, or "".</summary>
        public string ErrorAt(string idPattern) =>
            Regex.Unescape(Regex.Match(Html, "\"" + idPattern + "\",\"((?:[^\"\\\\]|\\\\.)*)\"").Groups[1].Value);

        /// <summary>The names of the editor's boxes, a row each, whose names end so.</summary>
        public List<string> Names(string ending) =>
            Regex.Matches(Html, "name=\"([^\"]*" + ending + ")\"").Cast<Match>().Select(m => m.Groups[1].Value).ToList();

        /// <summary>The host's ID of the patient the page has just saved.</summary>
        public int SavedPatientID => int.Parse(Regex.Match(Html, @"updateDocument\('Patient',(\d+),").Groups[1].Value);

        public static string NewVisibleID() => "T" + Guid.NewGuid().ToString("N").Substring(0, 9);

        /// <summary>The verify step passed with a new patient ID: the full form of a new patient.</summary>
        public static Browser NewPatientForm(string visibleID, string query = "pidt=Site&pid=1")
        {
            return Get(Form + "?" + query).Click("btnVerify", "txtVisibleID", visibleID, "lstSpecialty", "1");
        }

        /// <summary>Valid values for every box of the full form and a first phone number and address.</summary>
        public Browser Save(params string[] changes)
        {
            var values = new List<string>
            {
                "txtFirstName", "Ada", "txtLastName", "Lovelace", "txtDateOfBirthMonth", "12", "txtDateOfBirthDay", "10",
                "txtDateOfBirthYear", "1985", "txtGender", "F", "txtEmail", "ada@example.org", "txtEmployer", "Engines Ltd",
                "txtInsuranceCarrier", "Carrier", "txtInsuranceMemberID", "M-1", "txtInsuranceGroup", "G-1", "txtInsuranceBin", "B-1",
                "txtInsurancePCN", "P-1", "txtInsurancePhone", "555-0199", "txtPersonalRelationshipCode", "01",
                Names("txtType")[0], "Home", Names("txtNumber")[0], "555-0100",
                Names("txtStreet1")[0], "1 Main St", Names("txtCity")[0], "Springfield", Names("txtPostalCode")[0], "12345",
            };
            if (Shows("pnlReferral"))
                values.AddRange(new[] { "txtReferralID", "R-1", "txtSummary", "Chest pain", "lstUrgency", "2", "txtBody", "Seen today" });
            return Click("btnSubmit", values.Concat(changes).ToArray());
        }

        public static string ServerLog => File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../site/run/server.log"));

        public static object Scalar(string sql, params object[] values)
        {
            using (var connection = new MySqlConnection(Server))
            {
                connection.Open();
                var command = new MySqlCommand(sql, connection);
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                return command.ExecuteScalar();
            }
        }
    }
}
