using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace PelleRix.Win.Core.Licensing
{
    // ------------------------------------------------------------------
    // The licence state machine: trial day counting, licence key
    // verification, the per-machine activation tokens, and the clock.
    // Storage and the licence server are reached through ISecretStore
    // and ILicenseServer, so both can be replaced by fakes.
    // ------------------------------------------------------------------

    public sealed class LicensePayload
    {
        [JsonPropertyName("v")] public int V { get; set; }
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("product")] public string Product { get; set; } = "";
        [JsonPropertyName("seats")] public int Seats { get; set; }
        [JsonPropertyName("issued")] public string Issued { get; set; } = "";
    }

    public sealed class TrialToken
    {
        [JsonPropertyName("v")] public int V { get; set; }
        [JsonPropertyName("machine")] public string Machine { get; set; } = "";
        [JsonPropertyName("started")] public string Started { get; set; } = "";
    }

    public sealed class ActivationToken
    {
        [JsonPropertyName("v")] public int V { get; set; }
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("machine")] public string Machine { get; set; } = "";
        [JsonPropertyName("activated")] public string Activated { get; set; } = "";
    }

    public sealed class LicenseManager
    {
        // The resource names the build embeds the public key and the
        // licence server's address under.
        public const string PublicKeyResource = "PelleRix.LicensePublicKey";
        public const string ServerResource = "PelleRix.LicenseServer";

        // The names of the stored secrets.
        private const string TrialStartName = "trial-start";
        private const string ServerTokenName = "trial-server-token";
        private const string KeyName = "licence-key";
        private const string ActivationName = "licence-activation";
        private const string LatestClockName = "latest-clock";
        private const string LastCheckName = "licence-last-check";

        private readonly ISecretStore _store;
        private readonly ISecretStore? _mirror;
        private readonly ILicenseServer? _server;
        private readonly string _publicKey;
        private readonly Func<DateTime> _now;
        private readonly Action<string> _log;
        private readonly Func<string, string, byte[]?> _verifyKey;
        private readonly Func<string, string, byte[]?> _verifyToken;

        // The last key read from or written to the store this session;
        // used in its place when the store can't be read.
        private string? _lastGoodKey;
        /// <summary>
        /// _busy marks a user action and _backgroundInFlight a timer exchange; every entry point
        /// checks both.
        /// </summary>
        private bool _busy;
        private bool _backgroundInFlight;
        private DateTime? _lastTrialRequest;

        public string MachineId { get; }
        /// <summary>
        /// Stays Expired until the first Evaluate.
        /// </summary>
        public LicenseState State { get; private set; } = new LicenseState.Expired();
        public string? LastMessage { get; private set; }
        public string? LastRefusal { get; private set; }
        public bool ActivationPending { get; private set; }   // key accepted, server not agreeing yet
        public event Action? Changed;

        public LicenseManager(ISecretStore store, ILicenseServer? server, string publicKeyBase64,
            string machineId, Func<DateTime> now, Action<string> log,
            Func<string, string, byte[]?>? verifyKey = null,
            Func<string, string, byte[]?>? verifyToken = null,
            ISecretStore? mirror = null)
        {
            _store = store;
            _mirror = mirror;
            _server = server;
            _publicKey = publicKeyBase64;
            MachineId = machineId;
            _now = now;
            _log = log;
            // When no verifiers are given, the native engine's are used and their out value is
            // discarded.
            _verifyKey = verifyKey ?? ((key, pub) => Engine.NativeAudioEngine.VerifyKey(key, pub, out _));
            _verifyToken = verifyToken ?? ((token, pub) => Engine.NativeAudioEngine.VerifyToken(token, pub, out _));
        }

        public bool HasPublicKey => !string.IsNullOrWhiteSpace(_publicKey);

        // The build's public key from the embedded resource, or null if it
        // is missing or not a base64 32-byte key.
        public static string? EmbeddedPublicKey()
        {
            using var stream = typeof(LicenseManager).Assembly.GetManifestResourceStream(PublicKeyResource);
            return ReadPublicKey(stream);
        }

        internal static string? ReadPublicKey(System.IO.Stream? stream)
        {
            if (stream is null) return null;
            using var reader = new System.IO.StreamReader(stream);
            var key = reader.ReadToEnd().Trim();
            // A 32-byte key is 44 base64 characters: 32 bytes make 11 groups of 3 (the last one
            // short), and each group becomes 4 characters, ending in one '='.
            if (key.Length != 44) return null;
            try { return Convert.FromBase64String(key).Length == 32 ? key : null; } catch (FormatException) { return null; }
        }

        // The build's licence server, or null if none was embedded or it
        // isn't a usable https address.
        public static string? EmbeddedServerUrl()
        {
            using var stream = typeof(LicenseManager).Assembly.GetManifestResourceStream(ServerResource);
            return ReadServerUrl(stream);
        }

        internal static string? ReadServerUrl(System.IO.Stream? stream)
        {
            if (stream is null) return null;
            using var reader = new System.IO.StreamReader(stream);
            var url = reader.ReadToEnd().Trim();
            // Trim has removed the ends, so this rejects whitespace inside the address.
            if (url.Any(char.IsWhiteSpace)) return null;
            return Uri.TryCreate(url, UriKind.Absolute, out var uri)
                && uri.Scheme == Uri.UriSchemeHttps && uri.Host.Length > 0
                ? url : null;   // keys and tokens are sent there, so https only
        }

        // The trial start: the earliest of the stored day, the mirrored day
        // and the server's signed day, as EarliestStart settles it against
        // now. A copy that was read and differs is rewritten; a copy that
        // couldn't be read is left alone.
        private DateTime TrialStart(DateTime now)
        {
            var days = new List<DateTime>();
            var primary = _store.Read(TrialStartName);
            var fromPrimary = primary.Status == StoreReadStatus.Value ? LicensePolicy.ParseStored(primary.Value) : null;
            if (fromPrimary is { } primaryDay) days.Add(primaryDay);
            // Without a mirror the read counts as Failed, so the mirror write below is skipped as
            // well.
            var mirrored = _mirror?.Read(TrialStartName)
                ?? new StoreRead(StoreReadStatus.Failed, null);
            var fromMirror = mirrored.Status == StoreReadStatus.Value ? LicensePolicy.ParseStored(mirrored.Value) : null;
            if (fromMirror is { } mirrorDay) days.Add(mirrorDay);
            if (ServerTrialStart() is { } fromServer) days.Add(fromServer);
            var start = LicensePolicy.EarliestStart(days, now);
            // Only a Failed read is left alone, so a passing read error can't overwrite a good
            // date. A missing or unparsable copy gives a null that differs from start, so it is
            // written afresh.
            if (primary.Status != StoreReadStatus.Failed && fromPrimary != start)
                _store.Write(TrialStartName, LicensePolicy.FormatStored(start));
            if (_mirror is not null && mirrored.Status != StoreReadStatus.Failed && fromMirror != start)
                _mirror.Write(TrialStartName, LicensePolicy.FormatStored(start));
            return start;
        }

        // The trial start the licence server signed, from the stored token;
        // only if it verifies against the build's public key and names this
        // machine.
        private DateTime? ServerTrialStart()
        {
            if (!HasPublicKey) return null;
            var stored = _store.Read(ServerTokenName);
            if (stored.Status != StoreReadStatus.Value || string.IsNullOrEmpty(stored.Value)) return null;
            var bytes = _verifyToken(stored.Value, _publicKey);
            return bytes is null || LicensePolicy.ReadTrialToken(bytes, MachineId) is not { } token
                ? null : LicensePolicy.ParseDate(token.Started);
        }

        // The latest time the clock has shown, as stored.
        private DateTime? LatestSeen()
        {
            var stored = _store.Read(LatestClockName);
            return stored.Status == StoreReadStatus.Value ? LicensePolicy.ParseStored(stored.Value) : null;
        }

        private void WriteLatest(DateTime time) => _store.Write(LatestClockName, LicensePolicy.FormatStored(time));

        // A server time in a reply may advance the stored latest clock.
        private void NoteServerTime(JsonElement reply)
        {
            // Anything but an object with a string serverTime is ignored.
            if (reply is not { ValueKind: JsonValueKind.Object } j
                || !j.TryGetProperty("serverTime", out var value) || value.ValueKind != JsonValueKind.String) return;
            if (LicensePolicy.ParseDate(value.GetString()) is not { } serverNow) return;
            // Only a non-null result from the policy is written.
            if (LicensePolicy.LatestAfterServerTime(LatestSeen(), serverNow) is { } latest) WriteLatest(latest);
        }

        // The stored licence, if its key verifies with the build's public
        // key and is for this product. A store that can't be read falls
        // back to the last key seen this session.
        private LicensePayload? CurrentLicence()
        {
            if (!HasPublicKey) return null;
            string key;
            var stored = _store.Read(KeyName);
            switch (stored.Status)
            {
                // A non-empty stored key refreshes the session copy. A missing or empty key clears
                // it, so a key removed from the store is not revived from memory by a later failed
                // read.
                case StoreReadStatus.Value when !string.IsNullOrEmpty(stored.Value):
                    key = stored.Value;
                    _lastGoodKey = key;
                    break;
                case StoreReadStatus.Failed:
                    _log("the licence could not be read from the Credential Manager");
                    if (_lastGoodKey is null) return null;
                    key = _lastGoodKey;
                    break;
                default:
                    _lastGoodKey = null;
                    return null;
            }
            var bytes = _verifyKey(key, _publicKey);
            return bytes is not null ? LicensePolicy.ReadLicense(bytes) : null;
        }

        private bool HasActivation(LicensePayload payload)
        {
            if (_server is null) return true;   // without a server the key is the whole licence
            var stored = _store.Read(ActivationName);
            return stored.Status == StoreReadStatus.Value && !string.IsNullOrEmpty(stored.Value)
                && VerifiedActivation(stored.Value, payload) is not null;
        }

        private string? VerifiedActivation(string? token, LicensePayload payload)
        {
            if (token is null || !HasPublicKey) return null;
            var bytes = _verifyToken(token, _publicKey);
            // The token string itself is returned, so the caller stores exactly what was verified.
            return bytes is not null && LicensePolicy.ReadActivationToken(bytes, MachineId, payload.Id) is not null ? token : null;
        }

        // Works out the state. The trial start is only looked up (and
        // stored) when there is no licence and the clock has not been set
        // back beyond the allowance.
        public void Evaluate()
        {
            var now = _now();
            var latest = LatestSeen();
            // The previous latest is read before now is written, so the rollback test below sees
            // the old maximum. The stored value only ever moves forward here.
            if (latest is null || now > latest) WriteLatest(now);
            var payload = CurrentLicence();
            // Never pending without a server, because HasActivation is then always true.
            ActivationPending = payload is not null && !HasActivation(payload);
            // Only an unlicensed copy is tested for rollback. The test compares against the latest
            // time stored before this run, not the one just written, and allows RollbackAllowance
            // of slack first.
            var rolled = payload is null && latest is not null && now < latest.Value - LicensePolicy.RollbackAllowance;
            // With a licence, or with the clock set back beyond the allowance, TrialStart is not
            // called, so no trial date is read or rewritten; now is passed as the start instead.
            var started = (payload is null && !rolled) ? TrialStart(now) : now;
            State = LicensePolicy.Evaluate(now, HasPublicKey, payload, started, latest);
            Changed?.Invoke();
        }

        // --- the timer's entry point ---

        // Re-evaluates, then does the background work: retrying a pending
        // activation or checking a licensed copy, or registering the trial
        // at most once a day.
        public async Task TickAsync(CancellationToken cancel)
        {
            Evaluate();
            // No background work while a user action or another exchange is in flight, since each
            // would read and write the same secrets.
            if (_server is null || !HasPublicKey || _busy || _backgroundInFlight) return;
            var current = CurrentLicence();
            if (current is not null)
            {
                if (ActivationPending) await RetryActivationAsync(current, cancel);
                else await CheckAsync(cancel);
            }
            else if (_lastTrialRequest is not { } lastTry || _now() - lastTry >= TimeSpan.FromDays(1)
                                                            || lastTry > _now())
            {
                await RegisterTrialAsync(cancel);
            }
        }

        // Asks the licence server for a signed trial token and stores it if
        // it verifies for this machine; an unreachable server leaves the
        // local start date standing.
        public async Task RegisterTrialAsync(CancellationToken cancel)
        {
            if (_server is null || !HasPublicKey || _busy || _backgroundInFlight) return;
            _backgroundInFlight = true;
            // Set before the request, so a failed or unreachable request still waits a day before
            // the next try. It is kept only in memory, so each run's first tick may ask again.
            _lastTrialRequest = _now();
            JsonElement? result;
            try { result = await _server.PostAsync("/v1/trial", new { machine = MachineId }, cancel); }
            finally { _backgroundInFlight = false; }
            // Evaluate still runs, so the state reflects the time of this attempt.
            if (result is not { } ok) { _log("trial: the licence server was not reachable; the local start date stands"); Evaluate(); return; }
            NoteServerTime(ok);
            // Only a token that verifies and names this machine replaces the stored one.
            if (StringProperty(ok, "token") is { } token && _verifyToken(token, _publicKey) is { } tokenBytes
                && LicensePolicy.ReadTrialToken(tokenBytes, MachineId) is not null) _store.Write(ServerTokenName, token);
            else if (StringProperty(ok, "token") is not null) _log("trial: the server's token did not verify; ignored");
            Evaluate();
        }

        // --- activation: the user pastes a key ---
        // Busy while a button's action or a background exchange is in
        // flight: both paths below would otherwise each read and write
        // the shared secrets, and could overwrite each other.
        public async Task<ActivateResult> ActivateAsync(string keyText, CancellationToken cancel)
        {
            LastMessage = null;
            if (_busy || _backgroundInFlight) { LastMessage = "Please try again in a moment."; return ActivateResult.Busy; }
            if (!HasPublicKey)
            {
                LastMessage = "Licence keys can't be checked in this copy of PelleRix. Please download it again from the PelleRix website.";
                return ActivateResult.NoPublicKey;
            }
            // Strips all whitespace, including line breaks inside a pasted key.
            var key = new string(keyText.Where(c => !char.IsWhiteSpace(c)).ToArray());
            // The ordinal prefix test is case-sensitive and runs before signature verification.
            if (!key.StartsWith("AA1-", StringComparison.Ordinal))
            {
                LastMessage = "That isn't a valid PelleRix licence key. Paste the whole key, starting with AA1-.";
                return ActivateResult.Malformed;
            }
            var payloadBytes = _verifyKey(key, _publicKey);
            if (payloadBytes is null)
            {
                LastMessage = "That isn't a valid PelleRix licence key. Paste the whole key, starting with AA1-.";
                return ActivateResult.BadSignature;
            }
            if (LicensePolicy.ReadLicense(payloadBytes) is not { } payload)
            {
                LastMessage = "This key is for another product or version.";
                return ActivateResult.WrongProduct;
            }
            if (_server is null)
            {
                // Without a server, only the key is stored; no activation token is needed.
                var stored = StoreLicence(key, null);
                Evaluate();
                LastMessage = LicensedText(payload.Name, stored);
                return stored ? ActivateResult.Ok : ActivateResult.NotSaved;
            }
            // _busy covers only the request; the storing and Evaluate that follow run after it is
            // cleared.
            _busy = true;
            JsonElement? result;
            try { result = await _server.PostAsync("/v1/activate", new { key, machine = MachineId }, cancel); }
            finally { _busy = false; }
            // Not reachable is still a licence: keep the key and retry the
            // activation on later runs (it was verified above). An error
            // code in the reply is a refusal.
            if (result is not { } reply)
            {
                _log("activate: the licence server was not reachable; the key is stored and activation will be retried");
                var stored = StoreLicence(key, null);
                Evaluate();
                // Unreachable is returned only when the key was saved; otherwise the result is
                // NotSaved.
                LastMessage = stored ? "Licensed to " + payload.Name + ". The licence server couldn't be reached, so this computer will be activated the next time PelleRix is online." : LicensedText(payload.Name, stored: false);
                return stored ? ActivateResult.Unreachable : ActivateResult.NotSaved;
            }
            NoteServerTime(reply);
            // A refusal stores nothing and removes nothing; any licence already stored stays as it
            // was.
            if (ErrorCode(reply) is { } code)
            {
                LastMessage = RefusalText(code, payload.Seats);
                return ActivateResult.Refused;
            }
            // A reply without a verifying token still stores the key. StoreLicence then deletes
            // the activation, leaving the licence pending, so the timer retries the activation.
            var token = VerifiedActivation(StringProperty(reply, "token"), payload);
            if (token is null) _log("activate: the server's activation token did not verify");
            var saved = StoreLicence(key, token);
            Evaluate();
            if (!saved)
            {
                LastMessage = LicensedText(payload.Name, stored: false);
                return ActivateResult.NotSaved;
            }
            LastMessage = token is not null
                ? LicensedText(payload.Name, stored: true)
                : "Licensed to " + payload.Name + ". The server's reply couldn't be checked, so activation will be tried again later.";
            return ActivateResult.Ok;
        }

        private static string LicensedText(string name, bool stored)
            => stored
                ? "Licensed to " + name + ". Thank you!"
                : "Licensed to " + name + ", but the key couldn't be saved to the Windows Credential Manager, so it will have to be entered again after PelleRix restarts.";

        /// <summary>
        /// For seats, 1 reads "1 computer" and 3 reads "3 computers". An unknown code is shown
        /// verbatim.
        /// </summary>
        public static string RefusalText(string code, int seats) => code switch
        {
            "revoked" => "This licence key has been revoked. If you think that's a mistake, please contact PelleRix support.",
            "seats" => "This key is already activated on " + (seats == 1 ? "1 computer" : $"{seats} computers") + ", its limit. Please contact PelleRix support to move it to a new computer.",
            "bound" => "This licence belongs to another computer. A new computer needs its own licence.",
            "invalid" => "The licence server doesn't recognise this key. Check that it was copied in full.",
            "rate-limited" => "The licence server is busy. Please try again in a minute.",
            _ => "The licence server couldn't accept this key right now (" + code + "). Please try again later, or contact PelleRix support.",
        };

        private static string? StringProperty(JsonElement j, string name)
            => j.ValueKind == JsonValueKind.Object && j.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() : null;

        private static string? ErrorCode(JsonElement j) => StringProperty(j, "error");

        private bool StoreLicence(string key, string? token)
        {
            // Set even if the write below fails, so the licence holds for the rest of this
            // session.
            _lastGoodKey = key;
            LastRefusal = null;
            // The result reflects only the key write; failures writing the token or the check time
            // are not reported.
            var wroteKey = _store.Write(KeyName, key);
            if (!wroteKey) _log("the licence key could not be written to the Credential Manager");
            if (token is not null)
            {
                _store.Write(ActivationName, token);
                _store.Write(LastCheckName, LicensePolicy.FormatStored(_now()));
                return wroteKey;
            }
            // With no token, the licence stays pending (HasActivation fails), so TickAsync goes on
            // retrying the activation.
            _store.Delete(ActivationName);
            return wroteKey;
        }

        private void RemoveLicence()
        {
            // Cleared first, so a later failed read can't bring back the removed key.
            _lastGoodKey = null;
            _store.Delete(KeyName);
            _store.Delete(ActivationName);
            _store.Delete(LastCheckName);
        }

        // Whether the key a request was made with is still the one stored:
        // a background exchange apart from activation's may not change the
        // licence behind the user's back, so their answer is not applied
        // if anything else wrote or removed the key while it was in
        // flight.
        private bool KeyIsStillStored(string key)
        {
            var stored = _store.Read(KeyName);
            return stored.Status == StoreReadStatus.Value && stored.Value == key;
        }

        // Checks a licence that is there, when a check is due; a refusal the
        // policy recognises removes the licence; a server that cannot be
        // reached changes nothing.
        public async Task CheckAsync(CancellationToken cancel)
        {
            if (_server is null || !HasPublicKey || _busy || _backgroundInFlight) return;
            var payload = CurrentLicence();
            DateTime? last;
            var last0 = _store.Read(LastCheckName);
            // An unreadable or missing check time is passed as null for CheckIsDue to decide.
            last = last0.Status == StoreReadStatus.Value ? LicensePolicy.ParseStored(last0.Value) : null;
            if (!LicensePolicy.CheckIsDue(_now(), last)) return;
            var stored = _store.Read(KeyName);
            // The payload may come from the session copy when the store fails, but the check needs
            // a key actually read from the store to send.
            if (payload is null || stored.Status != StoreReadStatus.Value || string.IsNullOrEmpty(stored.Value)) return;
            var key = stored.Value!;
            _backgroundInFlight = true;
            JsonElement? result;
            try { result = await _server.PostAsync("/v1/check", new { key, machine = MachineId }, cancel); }
            finally { _backgroundInFlight = false; }
            if (result is not { } reply) { _log("licence check: server not reachable; keeping the licence"); Evaluate(); return; }
            NoteServerTime(reply);
            // _busy catches a user action started while this request was awaited; its result wins.
            if (!KeyIsStillStored(key) || _busy) { Evaluate(); return; }   // the key changed meanwhile, or a user action is running: the answer is not applied
            if (ErrorCode(reply) is { } code) { RefusedInBackground(code, payload); Evaluate(); return; }
            switch (StringProperty(reply, "status"))
            {
                // Only "ok" moves the last check time; any other answer leaves it as it was.
                case "ok":
                    _store.Write(LastCheckName, LicensePolicy.FormatStored(_now()));
                    break;
                case "revoked":
                    RefusedInBackground("revoked", payload);
                    break;
                // The activation is deleted and re-evaluated first, so ActivationPending is true
                // while the retry runs.
                case "not-activated":
                    _store.Delete(ActivationName);
                    Evaluate();
                    await RetryActivationAsync(payload, cancel);
                    return;
                default:
                    _log("licence check: the server answered status " + (StringProperty(reply, "status") ?? "(none)") + "; keeping the licence");
                    break;
            }
            Evaluate();
        }

        // Retries the activation of the stored key.
        private async Task RetryActivationAsync(LicensePayload payload, CancellationToken cancel)
        {
            if (_server is null || _busy || _backgroundInFlight) return;
            var stored = _store.Read(KeyName);
            if (stored.Status != StoreReadStatus.Value || string.IsNullOrEmpty(stored.Value)) return;   // nothing stored, or unreadable this time; the key is kept either way
            var key = stored.Value!;
            _backgroundInFlight = true;
            JsonElement? result;
            try { result = await _server.PostAsync("/v1/activate", new { key, machine = MachineId }, cancel); }
            finally { _backgroundInFlight = false; }
            if (result is { } reply)
            {
                NoteServerTime(reply);
                if (!KeyIsStillStored(key)) { Evaluate(); return; }   // removed or replaced meanwhile: the newer action decides; no activation of a stale key overwrites its tokens
                if (ErrorCode(reply) is { } code) RefusedInBackground(code, payload);
                else if (VerifiedActivation(StringProperty(reply, "token"), payload) is { } token) StoreLicence(key, token);
            }
            Evaluate();
        }

        // The server refused the stored licence. Only the codes the policy
        // recognises remove it; any other code is logged and the licence
        // is kept.
        private void RefusedInBackground(string? code, LicensePayload payload)
        {
            if (!LicensePolicy.ServerVerdictRemovesLicence(code))
            {
                _log("the licence server refused the stored licence with " + code + "; keeping it");
                return;
            }
            _log("the licence server refused the stored licence: " + code + "; it is removed");
            RemoveLicence();
            // LastRefusal persists until StoreLicence clears it on the next stored key.
            LastRefusal = RefusalText(code!, payload.Seats);
            LastMessage = LastRefusal;
        }

        // --- deactivation: give the activation back ---

        public async Task DeactivateAsync(CancellationToken cancel)
        {
            LastMessage = null;
            if (_busy || _backgroundInFlight) { LastMessage = "Please try again in a moment."; return; }
            var stored = _store.Read(KeyName);
            // Nothing stored, or unreadable now: nothing is sent and nothing is removed.
            if (stored.Status != StoreReadStatus.Value || string.IsNullOrEmpty(stored.Value)) { Evaluate(); return; }
            // Without a server, deactivating only removes the licence locally.
            if (_server is not null)
            {
                _busy = true;
                JsonElement? result;
                try { result = await _server.PostAsync("/v1/deactivate", new { key = stored.Value!, machine = MachineId }, cancel); }
                finally { _busy = false; }
                // The licence stays stored, so it matches the message that this computer is still
                // activated.
                if (result is not { } reply) { LastMessage = "Couldn't reach the licence server, so this computer is still activated. Try again when you're online."; return; }
                // Any reply, whatever it contains, is followed by removing the licence here.
                NoteServerTime(reply);
            }
            RemoveLicence();
            Evaluate();
            LastMessage = "The licence was removed from this computer. It's still tied to this computer: a new computer needs its own licence.";
        }

        public enum ActivateResult { Ok, Malformed, BadSignature, WrongProduct, Refused, Unreachable, NoPublicKey, Busy, NotSaved }
    }
}
