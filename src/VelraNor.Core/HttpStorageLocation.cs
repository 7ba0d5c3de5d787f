/*
 * A target-only location that uploads a file as multipart form data to the profile's server at the
 * TargetFolder path. It sends the user, password, system and encoding values as request
 * parameters. The response body is appended to the file's log. setConnexionProfile takes only the
 * server, user name and password from the first profile whose name matches.
 */
using RestSharp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace VelraNor
{
    public class HttpStorageLocation : ITargetStorageLocation, IStorageLocation
    {
        private ConnexionProfile connectionProfile { get; set; }
        public string ProfileName { get; set; }
        private string Hostname { get; set; }
        public string TargetFolder { get; set; }
        private string Username { get; set; }
        private string Password { get; set; }

        public string System { get; set; }

        public HttpStorageLocation() { }

        public bool setConnexionProfile(ObservableCollection<ConnexionProfile> iConnexionProfiles)
        {
            // An exact, case-sensitive match on Name; returns false if no profile matches.
            for (int p = 0; p < iConnexionProfiles.Count; p++)
            {
                if (iConnexionProfiles[p].Name == ProfileName)
                {
                    this.Hostname = iConnexionProfiles[p].Server;
                    this.Username = iConnexionProfiles[p].UserName;
                    this.Password = iConnexionProfiles[p].Password;
                    return true;
                }
            }
            return false;
        }

        public async Task<bool> putFile(String localFullPathName, string fileName, List<LogEntry> log, DatabaseManager dbm)
        {
            // Hostname serves as the base URL and TargetFolder as the resource path.
            var options = new RestClientOptions(Hostname);
            using var client = new RestClient(options);
            // Sends the file name as it is, without percent-encoding.
            var fileOptions = new FileParameterOptions { DisableFilenameEncoding = true, DisableFilenameStar=false};
            var request = new RestRequest(this.TargetFolder, Method.Get)
                .AddHeader("Content-Type", "multipart/form-data")
                .AddParameter("user", this.Username)
                .AddParameter("password", this.Password)
                .AddParameter("system", this.System)
                .AddParameter("encoding", "UTF8")
                .AddFile("file", localFullPathName, null, fileOptions);
            // PostAsync sends the request as a POST.
            var response = await client.PostAsync(request);
            // Whatever content came back is logged as Info, and the method then reports success.
            log.Add(new LogEntry(response.Content, LogEntry.LogLevel.Info));
            return true;
        }
    }
}
