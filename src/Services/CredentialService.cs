/*
 * Keeps one UserSession on disk, encrypted with Windows DPAPI in CurrentUser scope, as Base64
 * inside a small JSON envelope at LocalStorePaths.SessionJsonPath. SaveSession serializes the
 * session, protects the UTF-8 bytes and writes the envelope. LoadSession first converts a raw
 * encrypted session.dat from the roaming ApplicationData "FlowIn" folder when no JSON file exists
 * yet, then undoes the save steps. A load that fails other than with an IOException deletes the
 * file, so the caller sees the same result as having no session.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FlowIn.Models;

namespace FlowIn.Services
{
    public class CredentialService : ICredentialService
    {
        /// <summary>
        /// Indentation applies only to the outer envelope; the inner session JSON is serialized
        /// with default options before encryption.
        /// </summary>
        private static readonly JsonSerializerOptions SessionJsonOpts = new JsonSerializerOptions
        {
            WriteIndented = true
        };

        public CredentialService()
        {
            LocalStorePaths.MigrateLegacyAppDataFolderOnce();
            LocalStorePaths.EnsureRootExists();
        }

        /// <summary>
        /// Version is always written as 1 and is never read back by LoadSession.
        /// </summary>
        private sealed class SessionFileDto
        {
            public int Version { get; set; } = 1;
            public string ProtectedPayloadBase64 { get; set; } = "";
        }

        public void SaveSession(UserSession session)
        {
            LocalStorePaths.EnsureRootExists();
            var plain = JsonSerializer.Serialize(session);
            // With no extra entropy and CurrentUser scope, only the same Windows user account can
            // unprotect the payload; for any other account the Unprotect call in LoadSession
            // throws, and the file is then deleted.
            var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser);
            var envelope = new SessionFileDto { ProtectedPayloadBase64 = Convert.ToBase64String(bytes) };
            var json = JsonSerializer.Serialize(envelope, SessionJsonOpts);
            File.WriteAllText(LocalStorePaths.SessionJsonPath, json);
        }

        public UserSession? LoadSession()
        {
            // Migration runs before the existence check, so an install that has only the legacy
            // file gets a session back from this same call.
            TryMigrateLegacySessionDat();
            if (!File.Exists(LocalStorePaths.SessionJsonPath))
                return null;
            try
            {
                var json = File.ReadAllText(LocalStorePaths.SessionJsonPath);
                var envelope = JsonSerializer.Deserialize<SessionFileDto>(json);
                // A missing or empty payload is thrown as corrupt data so that it reaches the
                // deleting catch below.
                if (envelope == null || string.IsNullOrEmpty(envelope.ProtectedPayloadBase64))
                    throw new InvalidDataException();

                var raw = ProtectedData.Unprotect(Convert.FromBase64String(envelope.ProtectedPayloadBase64), null,
                    DataProtectionScope.CurrentUser);
                // A payload that decrypts to the JSON literal null yields null without deleting
                // the file.
                return JsonSerializer.Deserialize<UserSession>(Encoding.UTF8.GetString(raw));
            }
            catch (IOException)
            {
                // A file locked by a save in progress is not corrupt; it stays for the next load.
                return null;
            }
            catch
            {
                // Bad JSON, bad Base64 and a failed DPAPI unprotect all land here and remove the
                // file.
                DeleteSession();
                return null;
            }
        }

        /// <summary>
        /// A missing file is a no-op, and delete errors are swallowed, so callers can use this as
        /// best-effort cleanup.
        /// </summary>
        public void DeleteSession()
        {
            try
            {
                if (File.Exists(LocalStorePaths.SessionJsonPath))
                    File.Delete(LocalStorePaths.SessionJsonPath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Any failure, including a null session, leaves session.dat in place, so the conversion is
        /// tried again on the next LoadSession.
        /// </summary>
        private static void TryMigrateLegacySessionDat()
        {
            if (File.Exists(LocalStorePaths.SessionJsonPath))
                return;
            var legacyDat = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "FlowIn", "session.dat");
            if (!File.Exists(legacyDat))
                return;
            try
            {
                LocalStorePaths.EnsureRootExists();
                var data = File.ReadAllBytes(legacyDat);
                var raw = ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
                var session = JsonSerializer.Deserialize<UserSession>(Encoding.UTF8.GetString(raw));
                if (session == null)
                    return;
                // Re-serializing normalizes the legacy JSON to the current UserSession shape
                // before it is re-encrypted into the envelope format.
                var plain = JsonSerializer.Serialize(session);
                var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser);
                var envelope = new SessionFileDto { ProtectedPayloadBase64 = Convert.ToBase64String(bytes) };
                File.WriteAllText(LocalStorePaths.SessionJsonPath, JsonSerializer.Serialize(envelope, SessionJsonOpts));
                // The legacy file is deleted only after the new file was written, so a failed
                // write loses nothing.
                File.Delete(legacyDat);
            }
            catch
            {
            }
        }
    }
}
