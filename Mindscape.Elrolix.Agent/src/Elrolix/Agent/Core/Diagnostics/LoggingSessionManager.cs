/*
 * Manages diagnostic logging sessions, each stored as a folder or a zip file directly under a root
 * folder in the temp directory. CreateNewSession makes a new folder there. ListSessions and
 * GetSession read sessions from the file system on every call and keep no state, so session
 * numbers are worked out again each time. UploadSession sends only an existing zip, so a folder
 * must first be packed by ConvertSessionToPackage. DeleteSession removes whichever forms remain.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Elrolix.Agent.Common.Diagnostics.Log;
using Microsoft.Extensions.Logging;
using Elrolix.Agent.Core.Transmitters;
using System.Collections.Generic;
using System.Linq;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Common.Logging;

namespace Elrolix.Agent.Core.Diagnostics
{
    public class LoggingSessionManager : Elrolix.Agent.Common.Diagnostics.Log.ILoggingSessionManager
    {
        /// <summary>
        /// This logger records upload failures, while _agentLogger records zip failures.
        /// </summary>
        private readonly ILogger<LoggingSessionManager> _logger;
        private readonly IAgentSettingsStore _agentSettings;
        private readonly IAgentConfiguration _agentConfiguration;
        private readonly ElrolixApiClient _elrolixApiClient;
        private readonly Mindscape.Elrolix.Agent.Common.Logging.ILogger _agentLogger;

        public LoggingSessionManager(ILogger<LoggingSessionManager> logger, IAgentSettingsStore agentSettings, IAgentConfiguration agentConfiguration, ElrolixApiClient elrolixApiClient, Mindscape.Elrolix.Agent.Common.Logging.ILogger agentLogger)
        {
            _logger = logger;
            _agentSettings = agentSettings;
            _agentConfiguration = agentConfiguration;
            _elrolixApiClient = elrolixApiClient;
            _agentLogger = agentLogger;
        }

        public Mindscape.Elrolix.Agent.Common.Diagnostics.Log.ILoggingSession CreateNewSession(Mindscape.Elrolix.Agent.Common.Diagnostics.Log.IOutputLogger informationOutputLogger)
        {
            // The id is the first eight characters of the GUID's hyphenated form, so it holds only
            // hex digits. It names both the folder and any later zip.
            var sessionId = Guid.NewGuid().ToString().Substring(0, 8);
            var sessionPath = Path.Combine(GetSessionsRootPath(), sessionId);

            // CreateDirectory also creates the root if it is missing, and it does nothing if the
            // folder already exists.
            Directory.CreateDirectory(sessionPath);

            return new Mindscape.Elrolix.Agent.Common.Diagnostics.Log.LoggingSession(sessionId, sessionPath, _agentConfiguration, informationOutputLogger);
        }

        /// <summary>
        /// Virtual so a subclass can move the sessions; every other member finds the root through
        /// this method.
        /// </summary>
        public virtual string GetSessionsRootPath()
        {
            return Path.Combine(Path.GetTempPath(), "ElrolixDiagnostics");
        }

        public IList<SessionDetail> ListSessions()
        {
            var rootPath = GetSessionsRootPath();
            var dirInfo = new DirectoryInfo(rootPath);

            if (!dirInfo.Exists)
            {
                // A missing root gives null, not an empty list, so callers must check for null.
                return null;
            }

            // Only direct children count: every subfolder is treated as a session, and a folder
            // and a zip that share an id appear as two entries.
            var directories = dirInfo.GetDirectories("*", SearchOption.TopDirectoryOnly)
                .Select(dir => new SessionDetail
                {
                    SessionId = dir.Name,
                    CreatedOn = dir.CreationTime,
                    SessionDirectory = dir
                })
                .ToList();

            var zippedPackages = dirInfo.GetFiles("*.zip", SearchOption.TopDirectoryOnly)
                                        .Select(file => new SessionDetail
                                        {
                                            SessionId = Path.GetFileNameWithoutExtension(file.Name),
                                            CreatedOn = file.CreationTime,
                                            SessionPackage = file
                                        })
                                        .ToList();

            directories.AddRange(zippedPackages);
            // Numbers run from 1 in order of creation time, oldest first; a zip keeps its folder's.
            directories = directories.OrderBy(x => x.CreatedOn).ToList();

            // Numbers are never stored, so deleting an older session shifts later ones down. For
            // example, with sessions 1, 2 and 3, removing 1 makes the old 2 become 1 on the next
            // call.
            for (var sessionNo = 0; sessionNo < directories.Count; ++sessionNo)
            {
                directories[sessionNo].SessionNumber = sessionNo + 1;
            }

            return directories;
        }

        public SessionDetail GetSession(string sessionIdOrIndex = null)
        {
            var sessions = ListSessions();

            if (sessions == null)
            {
                return null;
            }

            // With no argument the newest session by creation time is picked.
            if (string.IsNullOrEmpty(sessionIdOrIndex))
            {
                return sessions.MaxBy(x => x.CreatedOn);
            }
            else if (int.TryParse(sessionIdOrIndex, out var sessionNumber))
            {
                return sessions.FirstOrDefault(s => s.SessionNumber == sessionNumber);
            }
            else
            {
                return sessions.FirstOrDefault(s => s.SessionId == sessionIdOrIndex);
            }
        }

        public bool ConvertSessionToPackage(SessionDetail session)
        {
            // Returns false and changes nothing if a zip is already recorded or there is no folder
            // to pack.
            if (session.SessionPackage?.Exists == true)
            {
                return false;
            }

            if (session.SessionDirectory == null)
            {
                return false;
            }
            
            // Read before zipping because the zip is a new file and the folder is deleted
            // afterwards, so this is the only chance to carry the original time over.
            var creationDate = session.SessionDirectory.CreationTime;

            // The zip goes beside the folder in the sessions root, named by the session id, so
            // ListSessions reports it under the same id.
            var zipFilePath = Path.Combine(session.SessionDirectory.Parent.FullName, session.SessionId + ".zip");

            try
            {
                ZipFile.CreateFromDirectory(
                    session.SessionDirectory.FullName,
                    zipFilePath
                );
            }
            catch (Exception ex)
            {
                // On failure the folder stays in place and the session object is unchanged.
                _agentLogger.LogException(ex);
                return false;
            }

            // The folder is deleted only after the zip succeeds, so its data survives if
            // compression throws.
            session.SessionDirectory.Delete(true);
            File.SetCreationTime(zipFilePath, creationDate);

            // The passed object is updated in place, so the caller can upload it without listing
            // again.
            session.SessionDirectory = null;
            session.SessionPackage = new FileInfo(zipFilePath);
            return true;
        }

        public void DeleteSession(SessionDetail session)
        {
            var sessionDirectory = session.SessionDirectory;

            // Both checks are null-safe and remove the folder, the zip, or both when both exist.
            if (sessionDirectory is { Exists: true })
            {
                session.SessionDirectory.Delete(true);
            }

            var sessionPackage = session.SessionPackage;

            if (sessionPackage is { Exists: true })
            {
                session.SessionPackage.Delete();
            }
        }

        public async Task UploadSession(SessionDetail session, CancellationToken token)
        {
            const string uploadRequestPath = "traces/diagnostics-upload-request";

            // Without an existing zip, nothing is sent and no error is raised.
            if (session?.SessionPackage?.Exists != true)
            {
                return;
            }

            // The agent id is sent in its 32-digit form without hyphens, while the key uses the
            // hyphenated form followed by the zip file name.
            var result = await _elrolixApiClient.Post<DiagnosticsUploadRegisterRequest, DiagnosticsUploadRegisterResult>(
                _agentSettings.DefaultApiKey,
                uploadRequestPath,
                new DiagnosticsUploadRegisterRequest
                {
                    AgentId = _agentSettings.AgentId.ToString("N"),
                    Key = $"{_agentSettings.AgentId}/{session.SessionPackage.Name}"
                },
                token
            );
            
            if (result == null)
            {
                // A failed registration throws to the caller, unlike a failed upload below.
                throw new Exception("Failed to get a signed url.");
            }

            // The read stream is disposed asynchronously when the method returns, whether the
            // upload succeeds or fails.
            await using var package = session.SessionPackage.OpenRead();

            try
            {
                await _elrolixApiClient.UploadToS3Async(
                    result.UploadUrl,
                    package,
                    new Dictionary<string, string>()
                    {
                        {"AgentId", _agentSettings.AgentId.ToString("N")},
                        {"ApplicationId", result.ApplicationId.ToString()}
                    },
                    token
                );
            }
            catch (Exception ex)
            {
                // Every exception from the upload, including cancellation through the token, is
                // logged and not rethrown.
                _logger.LogError(ex, "Failed to upload session to Elrolix");
            }
        }
    }
}
