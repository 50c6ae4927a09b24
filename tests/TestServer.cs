/*
 * Sets up and runs a document server process for tests. It makes a temporary folder holding a copy
 * of an XPS drawing, a serialized signature and a database.xml filled in from the public id
 * constants. It then picks a free loopback port and launches PilotServer.exe under mono, blocking
 * until the process prints a line containing "Serving". Start and Stop can be called again on the
 * same instance, reusing the same folder and port, so a test can restart the server in place.
 * LoginAsXpsService gives a client logged in with the service account written into database.xml.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Pilot.Xps.Domain.Signatures;
using Pilot.Xps.Domain.Tools;
using Welletec.Pilot.Common.Connection;
using Welletec.Pilot.Common.DataProtection;
using Welletec.Pilot.DataClasses;
using Welletec.Pilot.Server.Api;

namespace Tests
{
    /// <summary>
    /// The document server stand-in, run as its users run it (mono PilotServer.exe), on a free
    /// loopback port, serving a data folder of its own: one document with an XPS file that has a
    /// signature request, a stored signature file and another file whose requests are tied to no
    /// task or to tasks that are started, revoked or not started.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        /// <summary>
        /// Written into database.xml as the id of the one document object, so tests can ask the
        /// service about this document.
        /// </summary>
        public static readonly Guid DocumentId = Guid.Parse("0b7f2d4e-3c1a-4e5f-8a6b-9c0d1e2f3a4b");
        /// <summary>
        /// Id of the signature request on drawing.xps; it also names the "{SpotId}.sig" file, whose
        /// body is the stored signature.
        /// </summary>
        public static readonly Guid SpotId = Guid.Parse("3f2e1d0c-b9a8-4765-8432-10fedcba9876");
        /// <summary>
        /// Wrapped in a DigitalSignature and serialized into the "signature" body file; the service
        /// tests expect these bytes back as Data.
        /// </summary>
        public static readonly byte[] StoredSignature = { 1, 2, 3, 4 };
        // Requests of the document's other file: one tied to no task, and one tied to each task.
        public static readonly Guid OtherFileSpotId = Guid.Parse("b4c5d6e7-0000-4000-8000-000000000001");
        /// <summary>
        /// Each of these three requests points at one of the task objects c…1, c…2 and c…3 in
        /// database.xml, whose state attribute is a fixed Guid, SystemStates.TASK_REVOKED_STATE_ID
        /// and SystemStates.NONE_STATE_ID respectively.
        /// </summary>
        public static readonly Guid StartedTaskSpotId = Guid.Parse("b4c5d6e7-0000-4000-8000-000000000002");
        public static readonly Guid RevokedTaskSpotId = Guid.Parse("b4c5d6e7-0000-4000-8000-000000000003");
        public static readonly Guid NotStartedTaskSpotId = Guid.Parse("b4c5d6e7-0000-4000-8000-000000000004");

        /// <summary>
        /// Set by Start and used by Stop, so Stop needs a Start before it; a second Start replaces
        /// the reference.
        /// </summary>
        private Process _process;

        public TestServer()
        {
            // A fresh Guid in "N" form gives each instance its own folder, so several servers can
            // run side by side without sharing data.
            Folder = Path.Combine(Path.GetTempPath(), "pilot-server-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            File.Copy(Path.Combine(ProgramRunner.RepoRoot(), "stubs", "PilotServer", "demo", "files", "drawing.xps"), Path.Combine(Folder, "drawing.xps"));
            // ReadFully turns the serialized signature stream into the bytes of the body file.
            File.WriteAllBytes(Path.Combine(Folder, "signature"), new DigitalSignature(StoredSignature).Serialize().ReadFully());
            // In this verbatim interpolated string a doubled quote is one literal quote. The Guid
            // constants and system state ids are inserted as text, and each file gets a new id per
            // instance. The two logins and passwords are the ones used by LoginAsXpsService and by
            // the service tests.
            File.WriteAllText(Path.Combine(Folder, "database.xml"), $@"<database name=""bim"" id=""5d1f0c2a-8e43-4b7a-9f0e-2b6c1a7d3e10"">
  <user login=""demo_user"" password=""secret"" />
  <user login=""xps_service"" password=""xps"" />
  <unit id=""1"" kind=""Department"" title=""Design department"" />
  <unit id=""2"" kind=""Position"" title=""Chief engineer"" />
  <unit id=""3"" kind=""Position"" title=""Lead designer"" />
  <person id=""1"" login=""demo_user"" name=""Demo User"" positions=""2 3"" />
  <person id=""2"" login=""xps_service"" name=""XPS service"" positions="""" />
  <type id=""1"" name=""document""><attribute name=""code"" /></type>
  <type id=""2"" name=""task""><attribute name=""state"" /></type>
  <object id=""c0000000-0000-4000-8000-000000000001"" type=""2""><attribute name=""state"" value=""e1000000-0000-4000-8000-000000000001"" /></object>
  <object id=""c0000000-0000-4000-8000-000000000002"" type=""2""><attribute name=""state"" value=""{SystemStates.TASK_REVOKED_STATE_ID}"" /></object>
  <object id=""c0000000-0000-4000-8000-000000000003"" type=""2""><attribute name=""state"" value=""{SystemStates.NONE_STATE_ID}"" /></object>
  <object id=""{DocumentId}"" type=""1"" created=""2020-01-01T00:00:00Z"">
    <attribute name=""code"" value=""BIM-001"" />
    <file id=""{Guid.NewGuid()}"" name=""drawing.xps"" body=""drawing.xps"">
      <signature id=""{SpotId}"" position=""2"" role=""Approve"" signer=""Chief engineer"" />
    </file>
    <file id=""{Guid.NewGuid()}"" name=""{SpotId}.sig"" body=""signature"" />
    <file id=""{Guid.NewGuid()}"" name=""notes.txt"" body=""signature"">
      <signature id=""{OtherFileSpotId}"" position=""3"" role=""Check"" signer=""Lead designer"" />
      <signature id=""{StartedTaskSpotId}"" position=""2"" task=""c0000000-0000-4000-8000-000000000001"" />
      <signature id=""{RevokedTaskSpotId}"" position=""2"" task=""c0000000-0000-4000-8000-000000000002"" />
      <signature id=""{NotStartedTaskSpotId}"" position=""2"" task=""c0000000-0000-4000-8000-000000000003"" />
    </file>
  </object>
</database>");

            // Binding to port 0 makes the system choose a free port; the listener is stopped at
            // once so the server process can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Start();
        }

        public string Folder { get; }

        public int Port { get; }

        /// <summary>
        /// The path segment "bim" matches the name attribute of the database element written above.
        /// </summary>
        public string Url => $"http://localhost:{Port}/bim";

        /// <summary>A client of the server stand-in, connected and logged in as the XPS service.</summary>
        public HttpPilotClient LoginAsXpsService()
        {
            var credentials = ConnectionCredentials.GetConnectionCredentials(new ConnectionParams
            {
                Server = Url,
                UserName = "xps_service",
                Password = SecureStringEx.ConvertToSecureString("xps"),
            });
            var client = new HttpPilotClient(credentials.GetConnectionString(), credentials.GetConnectionProxy());
            // The client must be connected before its authentication API can log in.
            client.Connect(false);
            client.GetAuthenticationApi().Login(credentials.DatabaseName, credentials.Username, credentials.ProtectedPassword, false, 100);
            return client;
        }

        public void Start()
        {
            // PilotServer.exe is looked for next to the running test assembly.
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PilotServer.exe");
            // The exe and folder arguments are quoted so paths with spaces survive;
            // UseShellExecute must be false for standard output to be redirected.
            _process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" \"{Folder}\" {Port}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // Ready once it says what it serves.
            while (!(_process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("The server stand-in did not start")).Contains("Serving"))
            {
            }
            // The rest of the output is drained in the background and not awaited, so the server
            // never stalls writing to a full pipe.
            _process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
        }

        public void Stop()
        {
            // Waiting for the exit after Kill means the process has ended before a following Start
            // launches a new one on the same port.
            _process.Kill();
            _process.WaitForExit();
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
