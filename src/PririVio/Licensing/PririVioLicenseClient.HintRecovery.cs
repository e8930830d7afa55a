/*
 * Recovers from an "unbound hint" state, in which local control data says a cloud revocation is
 * pending but no cloud event was ever bound to it. The recovery copies the control, receipt and
 * backup files into per-recovery archives, appends a protected intent record to the hint store,
 * and asks the cloud hint endpoint to reconcile, saving the confirmed reply back into that record.
 * RecoverUnboundHint drives the path PrepareHintRecovery, SaveHintRecord, HintRequest,
 * PostCloudRequest, HintReplyMatches and HintTerminalProof, re-verifying archives before it trusts
 * a reply. The fields _hintRecovery, _hintStatus, _hintArchivesVerified and _hintStorageError are
 * read and changed under _sync. The file also writes filtered, throttled trace lines into a
 * bounded in-memory queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Crestron.SimplSharp.CrestronIO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PririVio.Licensing
{
    public sealed partial class PririVioLicenseClient : IDisposable
    {
        private static readonly string[] StopFields = new string[] {
            "protocol_version","confirmation_protocol","operation_kind","activation_generation","control_protocol","enrollment_id","enrollment_generation","assignment_revision","business_action","policy_id","policy_revision","event_id","operation_sequence","package_code","mac_address","fingerprint_version","processor_fingerprint","stop_proof_contract","affected_session_id"};
        /// <summary>
        /// The periods work out to 24 hours of trial, 12-hour validation, 30-minute retry after
        /// temporary failure, 6-hour retry after rejection, 5-minute monitoring, hourly
        /// paid-counter persistence and 6-hour time sync.
        /// </summary>
        private static readonly TimeSpan CommissioningTrialPeriod = TimeSpan.FromHours(24);
        private static readonly TimeSpan NormalValidationPeriod = TimeSpan.FromHours(12);
        private static readonly TimeSpan TemporaryFailureRetry = TimeSpan.FromMinutes(30);
        private static readonly TimeSpan RejectedRetry = TimeSpan.FromHours(6);
        private static readonly TimeSpan MonitorPeriod = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan PaidCounterPersistPeriod = TimeSpan.FromHours(1);
        private static readonly TimeSpan TrustedTimeSyncPeriod = TimeSpan.FromHours(6);
        /// <summary>
        /// 24 hours in milliseconds, which is 86,400,000.
        /// </summary>
        private static readonly long CommissioningTrialMilliseconds = (long)CommissioningTrialPeriod.TotalMilliseconds;
        /// <summary>
        /// Static, so this lock and the cached model are shared by every client instance in the
        /// process.
        /// </summary>
        private static readonly object ProcessorDiagnosticsSync = new object();
        private static string _cachedProcessorModel = string.Empty;
        /// <summary>
        /// Mutable control state whose fields UnboundHintShape checks one by one. It is also
        /// serialized whole by JsonConvert to form control_state_sha256, so changing any field
        /// value after a hint is prepared makes HintStateMatches fail.
        /// </summary>
        private sealed class ControlRecord
        {
            public long Generation;
            /// <summary>
            /// UnboundHintShape accepts this default and also "activation_required", "revoked" and
            /// "recovery_required".
            /// </summary>
            public string Mode = "active";
            public bool CleanupPending;
            public string StopEntitlement;
            public int Attempts;
            public DateTime RetryUtc;
            public long? RequestReceiptGeneration;
            public string CloudEventId, CloudAckProtected, CloudListenProtected, CloudEventMac;
            public string CloudEventFingerprint;
            public bool CloudAcknowledged, CloudRevocationPending;
            public long CloudSequenceSeen;
            public bool CloudBounded;
            public string CloudOutcome;
            public long CloudSequence;
            public string CloudStatusProtected, CloudReceiptHash;
            public bool CloudResumeAllowed;
            public string CloudPriorMode;
        }
        /// <summary>
        /// Copies the queue to an array under the lock, so callers never enumerate the live queue
        /// while traces are being added.
        /// </summary>
        public string[] GetRuntimeDiagnostics() { lock (_sync) return _runtimeTrace.ToArray(); }
        /// <summary>
        /// Builds one trace line from the stage, action, HTTP status and a fixed whitelist of
        /// evidence fields, then appends it to a queue of at most 200 lines and raises Diagnostic.
        /// Every exception is swallowed, so tracing cannot fail its caller.
        /// </summary>
        private void LicenseTrace(string stage, string action = null, JObject evidence = null, int? http = null, bool throttle = false)
        {
            try
            {
                StringBuilder b = new StringBuilder("UH-LIC stage=" + stage);
                if (action != null) b.Append(" action=").Append(action);
                if (http.HasValue) b.Append(" http=").Append(http.Value);
                if (evidence != null)
                {
                    // An id is printed only when HexId accepts it; other values under these names
                    // are dropped.
                    foreach (string n in new string[]{"request_id","event_id","command_id","recovery_id","affected_session_id","driver_session_id"})
                        if (HexId(evidence[n])) b.Append(' ').Append(n).Append('=').Append((string)evidence[n]);
                    // Only true JSON integers are printed; a numeric string such as "7" is
                    // skipped.
                    foreach (string n in new string[]{"operation_sequence","activation_generation","local_generation","assignment_revision"})
                        if (evidence[n] != null && evidence[n].Type == JTokenType.Integer) b.Append(' ').Append(n).Append('=').Append((long)evidence[n]);
                    foreach (string n in new string[]{"confirmation_protocol","control_protocol","flow_protocol","completion_protocol","recovery_protocol","stop_proof_contract","operation_kind","check_reason"})
                    {
                        // Non-string tokens become null, which matches no entry in the list below
                        // and so is not printed.
                        string v = evidence[n] != null && evidence[n].Type == JTokenType.String ? (string)evidence[n] : null;
                        // A string is printed only when it equals one of these protocol constants
                        // or fixed words, so free text from evidence never reaches the trace.
                        if (new string[]{HintProtocol,ConfirmationProtocol,PersistentProtocol,BoundedStopProtocol,ControlProtocol,AutomaticProtocol,"receipt-v1",StopProofContract,"deactivate","release","revoke","delete","startup","manual","hourly","reconnect"}.Contains(v))
                            b.Append(' ').Append(n).Append('=').Append(v);
                    }
                }
                string line;
                lock (_sync)
                {
                    // Null action or status turn into empty text, so "a|b|" and "a||" are separate
                    // throttle keys.
                    string key = stage + "|" + action + "|" + http;
                    long now = GetMonotonicMilliseconds(), prior;
                    // A throttled repeat within 60,000 ms is dropped, for example a prior entry at
                    // 10,000 and now 65,000 gives 55,000, which is under 60,000, so nothing is
                    // logged.
                    if (throttle && _traceThrottle.TryGetValue(key, out prior) && now - prior < 60000) return;
                    // The throttle map is cleared whole once it reaches 64 keys, which bounds its
                    // size at the cost of letting recent repeats through once.
                    if (throttle) { if (_traceThrottle.Count >= 64) _traceThrottle.Clear(); _traceThrottle[key] = now; }
                    b.Append(" build=").Append(InstalledBuildId).Append(" session=").Append(_driverSession);
                    b.Append(" runtime_allowed=").Append(_state != null && _state.RuntimeLicensed);
                    line = DateTime.UtcNow.ToString("o") + " " + b;
                    while (_runtimeTrace.Count >= 200) _runtimeTrace.Dequeue();
                    _runtimeTrace.Enqueue(line);
                }
                // Raised after the lock is released; any subscriber exception is ignored.
                try { if (Diagnostic != null) Diagnostic(line); } catch { }
            }
            catch { }
        }
        /// <summary>
        /// Traces the runtime summary only when its text differs from the last one traced, checking
        /// and storing under the lock so concurrent calls with the same state log it once.
        /// </summary>
        private void TraceRuntimeState()
        {
            try
            {
                Snapshot s = GetSnapshot();
                string state = "allowed=" + s.RuntimeLicensed + " trial=" + s.CommissioningTrialActive + " pending=" + s.CloudActionPending + " authenticated_online=" + s.AuthenticatedAwsOnline;
                lock (_sync)
                {
                    if (_lastRuntimeTraceState == state) return;
                    _lastRuntimeTraceState = state;
                }
                LicenseTrace("runtime_state", state);
            }
            catch { }
        }
        /// <summary>
        /// True only when the control generation is positive and equals both _credentialRevision
        /// and the state's OperationGeneration, revocation is pending, and no cloud event,
        /// sequence, outcome, protected blob, activation token or receipt generation exists. Any
        /// one of these being set means a real cloud operation is bound and hint recovery does not
        /// apply.
        /// </summary>
        private bool UnboundHintShape()
        {
            return _state != null && _control != null && BoundIdentityMatchesCurrent() && _control.Generation > 0 && _control.Generation == _credentialRevision && _state.OperationGeneration == _credentialRevision && _control.CloudRevocationPending && !_control.CloudBounded && !_control.CloudAcknowledged && !_control.CleanupPending && _control.CloudSequence == 0 && _control.CloudSequenceSeen == 0 && new[]{"active","activation_required","revoked","recovery_required"}.Contains(_control.Mode) && string.IsNullOrEmpty(_control.CloudEventId) && string.IsNullOrEmpty(_control.CloudOutcome) && string.IsNullOrEmpty(_control.CloudStatusProtected) && string.IsNullOrEmpty(_control.CloudAckProtected) && string.IsNullOrEmpty(_control.CloudListenProtected) && string.IsNullOrEmpty(_state.ActivationToken) && !_control.RequestReceiptGeneration.HasValue;
        }
        /// <summary>
        /// Checks that the saved hint still describes the current state: storage is sound, archives
        /// are verified, identity matches, local_generation matches, the serialized control hash
        /// matches, and the saved key hash matches (a null key is hashed as ""). When automatic
        /// enrollment is present, its enrollment_id and control token hash must match as well.
        /// </summary>
        private bool HintStateMatches()
        {
            return !_hintStorageError && _hintArchivesVerified && _hintRecovery != null && UnboundHintShape() && SameIdentity(_hintRecovery) && JsonInt64(_hintRecovery, "local_generation", _credentialRevision) && JsonText(_hintRecovery, "control_state_sha256", Hash(JsonConvert.SerializeObject(_control))) && JsonText(_hintRecovery, "saved_key_sha256", Hash(_state.LicenseKey ?? "")) && (_automatic == null || (JToken.DeepEquals(_automatic["enrollment_id"], _hintRecovery["enrollment_id"]) && JsonText(_hintRecovery, "enrollment_token_sha256", Hash((string)_automatic["control_token"] ?? ""))));
        }
        /// <summary>
        /// Requires a JSON integer token, so "5" as a string fails even when the value is 5.
        /// </summary>
        private static bool JsonInt64(JObject j,string n,long value){JToken t=j[n];return t!=null&&t.Type==JTokenType.Integer&&(long)j[n]==value;}
        private bool HintRecoveryConfirmed
        {
            // Confirmed only when the state still matches and the stored confirmation passes both
            // reply checks against the saved request_id.
            get
            {
                if (!HintStateMatches()) return false;
                JObject c=_hintRecovery["confirmation"] as JObject;
                return c!=null&&HintReplyMatches(c,(string)_hintRecovery["request_id"])&&HintTerminalProof(c);
            }
        }
        /// <summary>
        /// With automatic enrollment present, a matching saved hint is required first; recovery is
        /// no longer offered once confirmed.
        /// </summary>
        private bool CanRecoverHint { get { return !_hintStorageError && UnboundHintShape() && (_automatic == null || HintStateMatches()) && !HintRecoveryConfirmed; } }
        /// <summary>
        /// Re-verifies the archives and the live control file against the record. On mismatch the
        /// status becomes source_state_changed while the record itself is kept.
        /// </summary>
        private void RefreshHintFence()
        {
            lock (_sync)
            {
                if (_hintRecovery == null || _hintStorageError) return;
                // A verification exception counts as not verified rather than propagating.
                try { _hintArchivesVerified = VerifyHintArchives(true); }
                catch { _hintArchivesVerified = false; }
                if (!HintStateMatches()) _hintStatus = "source_state_changed";
            }
        }
        private void LoadHintRecoveryLocked()
        {
            // No store file leaves _hintRecovery null and the status unchanged.
            if (!File.Exists(HintStorePath)) return;
            try
            {
                _hintRecovery = ReadHintRecord();
                _hintArchivesVerified = VerifyHintArchives(true);
                // Routes a state mismatch into the catch below, so a stale record is handled like
                // unreadable storage.
                if (!HintStateMatches()) throw new System.IO.InvalidDataException();
                _hintStatus = HintRecoveryConfirmed ? "reconciled" : "awaiting_server";
            }
            catch { _hintStorageError = true; _hintStatus = "storage_recovery_required"; LicenseTrace("hint_storage_load_failed"); }
        }
        /// <summary>
        /// Reads the append-only store one char at a time and keeps the last newline-terminated
        /// line. For "A\nB\n" the result is "B"; for "A\nB" the trailing partial line rejects the
        /// file, as does a file with no complete line or a line over 1,048,576 chars.
        /// </summary>
        private JObject ReadHintRecord()
        {
            string line=null;StringBuilder current=new StringBuilder();
            using(StreamReader r=new StreamReader(HintStorePath,Encoding.UTF8,true))
            {
                int c;while((c=r.Read())>=0)
                {
                    if(c==10){line=current.ToString().TrimEnd('\r');current.Length=0;continue;}
                    current.Append((char)c);if(current.Length>1048576)throw new System.IO.InvalidDataException();
                }
            }
            if(line==null||current.Length!=0)throw new System.IO.InvalidDataException();
            JObject env=StrictAutomaticJson(line);string payload=(string)env["payload"];
            // The guard hash ties the payload to this package code and the store tag; any other
            // payload or package fails.
            if(!JsonText(env,"guard",Hash(payload+"|"+_packageCode+"|PRIRIVIO_LICENSE_STORE_V1")))throw new System.IO.InvalidDataException();
            // The payload is unprotected with the hint protocol and the processor MAC, then parsed
            // strictly.
            var h=StrictAutomaticJson(UnprotectV3(payload,HintProtocol,_fingerprint.MacAddress));
            // Requires schema 1, the same identity, well-formed ids and capabilities, and an
            // enrollment token hash that matches the stored token.
            if(!JsonInt(h,"schema",1)||!SameIdentity(h)||!HexId(h["recovery_id"])||!HexId(h["request_id"])||!Capability(h["recovery_token"])||!HexId(h["enrollment_id"])||!Capability(h["enrollment_control_token"])||!JsonText(h,"enrollment_token_sha256",Hash((string)h["enrollment_control_token"])))throw new System.IO.InvalidDataException();
            return h;
        }
        /// <summary>
        /// Appends a new envelope line instead of rewriting, then reads the file back; the last
        /// line must deep-equal the in-memory record. Any failure sets the storage error flag,
        /// which makes later saves return false at once.
        /// </summary>
        private bool SaveHintRecord()
        {
            if(_hintStorageError)return false;
            try{string p=ProtectV3(_hintRecovery.ToString(Formatting.None),HintProtocol,_fingerprint.MacAddress);
            var env=new JObject{["payload"]=p,["guard"]=Hash(p+"|"+_packageCode+"|PRIRIVIO_LICENSE_STORE_V1")};
            using(StreamWriter w=new StreamWriter(HintStorePath,true,Encoding.UTF8))w.WriteLine(env.ToString(Formatting.None));
            if(!JToken.DeepEquals(_hintRecovery,ReadHintRecord()))throw new System.IO.IOException();return true;}
            catch{_hintStorageError=true;_hintStatus="storage_recovery_required";LicenseTrace("hint_storage_write_failed");return false;}
        }
        /// <summary>
        /// Archive names include recovery_id and sit beside the store file, so each recovery gets
        /// its own set.
        /// </summary>
        private string HintArchive(string kind) { return GetStorePath()+".hint-"+(string)_hintRecovery["recovery_id"]+"."+kind+".archive"; }
        /// <summary>
        /// An absent file has no authority. A present one must deserialize, pass its guard, match
        /// this package, MAC and fingerprint, and hold an empty activation token both by hash and
        /// after unprotecting. A receipt carrying any token returns false.
        /// </summary>
        private bool ReceiptHasNoAuthority(string path)
        {
            if(!File.Exists(path))return true;
            var r=JsonConvert.DeserializeObject<StoredRecord>(ReadAllText(path));
            return r!=null&&r.SchemaVersion==SchemaVersion&&r.Guard==BuildGuard(r)&&r.PackageCode==_packageCode&&NormalizeMac(r.ProcessorMac)==_fingerprint.MacAddress&&r.ProcessorFingerprint==_fingerprint.Hash&&r.ActivationTokenHash==Hash("")&&string.IsNullOrEmpty(UnprotectV3(r.ProtectedActivationToken,"TOKEN",r.ProcessorMac));
        }
        /// <summary>
        /// For control, receipt and backup, a recorded "absent" means the archive must not exist;
        /// otherwise the archive bytes must hash to the recorded value. Archived receipt and backup
        /// must also carry no authority.
        /// </summary>
        private bool VerifyHintArchives(bool checkSource)
        {
            string journal="";
            foreach(var kv in new[]{new{k="control",f="control_sha256"},new{k="receipt",f="receipt_sha256"},new{k="backup",f="backup_sha256"}})
            {
                string expected=(string)_hintRecovery[kv.f],a=HintArchive(kv.k);
                if(expected=="absent"){if(File.Exists(a))return false;}
                else if(!File.Exists(a)||BytesHash(RawHintFile(a))!=expected)return false;
                // Rebuilds the journal text, for example
                // "control=H\nreceipt=absent\nbackup=absent\n", in the same order
                // PrepareHintRecovery used, so the two hashes agree.
                if(kv.k!="control"&&!ReceiptHasNoAuthority(a))return false;journal+=kv.k+"="+expected+"\n";
            }
            // With checkSource, the live control file must still hash to the archived control
            // hash.
            return JsonText(_hintRecovery,"journal_sha256",Hash(journal))&&(!checkSource||File.Exists(ControlPath)&&JsonText(_hintRecovery,"control_sha256",BytesHash(RawHintFile(ControlPath))));
        }
        /// <summary>
        /// Reuses an existing record after re-verifying it. Otherwise it creates one only without
        /// automatic enrollment, a store file or legacy files, with the control file present and
        /// both receipts carrying no authority.
        /// </summary>
        private bool PrepareHintRecovery()
        {
            if(_hintStorageError||!UnboundHintShape())return false;
            if(_hintRecovery!=null){_hintArchivesVerified=VerifyHintArchives(true);return HintStateMatches();}
            if(_automatic!=null||File.Exists(HintStorePath)||!File.Exists(ControlPath)||!ReceiptHasNoAuthority(GetStorePath())||!ReceiptHasNoAuthority(GetBackupPath()))return false;
            if(File.Exists(GetLegacyStorePath())||File.Exists(GetLegacyBackupPath())||HasAnyLegacyStateFiles())return false;
            _hintRecovery=IdentityRequest();
            // Fresh random ids and capabilities per recovery; recovery_id also names the archive
            // files.
            _hintRecovery["schema"]=1;_hintRecovery["recovery_id"]=Guid.NewGuid().ToString("N");_hintRecovery["request_id"]=Guid.NewGuid().ToString("N");_hintRecovery["recovery_token"]=RandomCapability();
            _hintRecovery["enrollment_id"]=Guid.NewGuid().ToString("N");_hintRecovery["enrollment_control_token"]=RandomCapability();_hintRecovery["enrollment_token_sha256"]=Hash((string)_hintRecovery["enrollment_control_token"]);
            _hintRecovery["local_generation"]=_credentialRevision;_hintRecovery["control_state_sha256"]=Hash(JsonConvert.SerializeObject(_control));
            _hintRecovery["saved_key_sha256"]=Hash(_state.LicenseKey??"");
            string journal="";
            foreach(string k in new[]{"control","receipt","backup"})
            {
                string p=k=="control"?ControlPath:(k=="receipt"?GetStorePath():GetBackupPath());string h=File.Exists(p)?BytesHash(RawHintFile(p)):"absent";_hintRecovery[k+"_sha256"]=h;
                // A copy whose hash differs from its source throws, and File.Copy throws if that
                // archive already exists.
                if(h!="absent"){File.Copy(p,HintArchive(k));if(BytesHash(RawHintFile(HintArchive(k)))!=h)throw new System.IO.IOException();}
                journal+=k+"="+h+"\n";
            }
            _hintRecovery["journal_sha256"]=Hash(journal);_hintArchivesVerified=VerifyHintArchives(true);
            // The record is saved only after all archives verify; the trace is written only on a
            // successful save.
            bool saved=_hintArchivesVerified&&SaveHintRecord();if(saved)LicenseTrace("hint_archives_and_intent_saved");return saved;
        }
        /// <summary>
        /// Copies the recovery ids and hashes into the request while declaring no event, sequence
        /// or capabilities. The enrollment token itself is not copied, only its hash.
        /// </summary>
        private JObject HintRequest(string action)
        {
            JObject r=IdentityRequest();
            foreach(string k in new[]{"request_id","recovery_id","recovery_token","enrollment_id","enrollment_token_sha256","local_generation","journal_sha256"})r[k]=_hintRecovery[k].DeepClone();
            r["protocol_version"]=1;r["recovery_protocol"]=HintProtocol;r["operation_action"]=action;r["processor_model"]=_fingerprint.ProcessorModel;r["processor_serial"]=_fingerprint.ProcessorSerial;
            r["hint_only"]=true;r["event_id"]=null;r["operation_sequence"]=null;
            foreach(string k in new[]{"operation_capability_present","ack_capability_present","activation_credential_present","paid_permission_present"})r[k]=false;
            if(action=="ack")
            {
                foreach(string k in new[]{"journal_preserved","historical_paid_permission_absent","archive_persisted","source_state_fenced"})r[k]=true;
                // State is evaluated first so the reported runtime reflects the latest licensing
                // decision.
                EvaluateLocked();bool trial=IsCommissioningTrialActiveLocked();r["current_runtime"]=new JObject{["session_id"]=_driverSession,["state"]=trial?"trial":"stopped",["runtime_allowed"]=_state.RuntimeLicensed};
                // An ack is never sent while runtime is licensed outside the trial; the throw ends
                // the attempt in RecoverUnboundHint's catch.
                if(_state.RuntimeLicensed&&!trial)throw new InvalidOperationException();
            }
            return r;
        }
        private bool HintReplyMatches(JObject reply,string requestId)
        {
            // The reply must echo the identity, request id, processor serial and model, and the
            // five recovery fields exactly. It must also report an unknown old outcome and grant
            // no license.
            return reply!=null&&SameIdentity(reply)&&JsonBool(reply,"ok",true)&&JsonInt(reply,"protocol_version",1)&&JsonText(reply,"recovery_protocol",HintProtocol)&&JsonText(reply,"request_id",requestId)&&JsonText(reply,"processor_serial",_fingerprint.ProcessorSerial)&&JsonText(reply,"processor_model",_fingerprint.ProcessorModel)&&new[]{"recovery_id","local_generation","journal_sha256","enrollment_id","enrollment_token_sha256"}.All(k=>JToken.DeepEquals(reply[k],_hintRecovery[k]))&&JsonText(reply,"old_operation_outcome","unknown")&&JsonBool(reply,"grants_license",false);
        }
        private static bool HintTerminalProof(JObject reply)
        {
            // Terminal only with status reconciled, both flags true, and a confirmed_at that
            // parses as a date.
            return JsonText(reply,"status","reconciled")&&JsonBool(reply,"supersedes_unbound_hint",true)&&JsonBool(reply,"resume_eligibility",true)&&reply["confirmed_at"]!=null&&(reply["confirmed_at"].Type==JTokenType.Date||reply["confirmed_at"].Type==JTokenType.String)&&DateTimeOffset.TryParse((string)reply["confirmed_at"],out _);
        }
        private void RecoverUnboundHint()
        {
            try
            {
                // When marked offline, this probes first and returns without posting if the
                // service is still unreachable.
                if(_awsReachability=="Offline"){bool reachable=ProbeLicenseConnectivity();RecordReachability(reachable);if(!reachable)return;}
                JObject req;
                lock(_sync)
                {
                    // Stops early if disposed, still inside a Retry-After window, or already
                    // confirmed.
                    if(_disposed||GetMonotonicMilliseconds()<_hintRetryAt||HintRecoveryConfirmed)return;
                    if(!PrepareHintRecovery()){_hintStatus="review_required";LicenseTrace("hint_shape_or_archive_rejected",null,null,null,true);return;}
                    // Sends "ack" only after the server previously answered awaiting_archive;
                    // otherwise it sends "request".
                    req=HintRequest(_hintStatus=="awaiting_archive"?"ack":"request");
                }
                HttpResult result;
                // The post runs outside the lock; a transport failure marks the service offline.
                try{result=PostCloudRequest(req,HintPath,10000,_credentialRevision,"hint-"+(string)req["operation_action"],null);}
                catch{lock(_sync){_awsReachability="Offline";_hintStatus="request_unconfirmed";}return;}
                bool continueAck=false;
                lock(_sync)
                {
                    if(_disposed)return;
                    // Retry-After is honoured on any status and capped at 86,400 s, so 90,000
                    // gives a wait of 86,400,000 ms.
                    if(result.RetryAfterSeconds>0)_hintRetryAt=GetMonotonicMilliseconds()+(long)Math.Min(86400,result.RetryAfterSeconds)*1000;
                    if(result.StatusCode!=200){_hintStatus=(result.StatusCode==409?"review_required":"request_unconfirmed");return;}
                    var reply=StrictAutomaticJson(result.Body);
                    // Archives are re-verified before the reply is trusted, so local changes made
                    // during the request cause rejection.
                    _hintArchivesVerified=VerifyHintArchives(true);
                    if(!HintStateMatches()||!HintReplyMatches(reply,(string)req["request_id"]))
                    {
                        _hintStatus="reply_unconfirmed";
                        return;
                    }
                    string status=(string)reply["status"];
                    if(HintTerminalProof(reply))
                    {
                        _hintRecovery["confirmation"]=reply.DeepClone();
                        // If the save fails, the confirmation is removed so memory does not claim
                        // a reconciliation that is not on disk.
                        if(SaveHintRecord()){_hintStatus="reconciled";_cloudRecoveryProblem=null;LicenseTrace("hint_reconciliation_saved",null,req);}else _hintRecovery.Remove("confirmation");
                    }
                    else if((status=="pending_admin"||status=="awaiting_archive")&&JsonBool(reply,"supersedes_unbound_hint",false)&&JsonBool(reply,"resume_eligibility",false)&&reply["confirmed_at"]!=null&&reply["confirmed_at"].Type==JTokenType.Null)
                    {
                        // An awaiting_archive answer to a "request" triggers one immediate "ack";
                        // an answer to an ack does not recurse again.
                        _hintStatus=status;continueAck=status=="awaiting_archive" && (string)req["operation_action"]!="ack";LicenseTrace("hint_recovery_status",status,null,null,true);
                    }
                    else _hintStatus="reply_unconfirmed";
                }
                // Called after the lock is released, so the nested call takes _sync afresh.
                if(continueAck)RecoverUnboundHint();
            }
            catch{_hintStatus="request_or_storage_unconfirmed";LicenseTrace("hint_recovery_unconfirmed",null,null,null,true);}
            finally{NotifyStateChanged();}
        }
        public sealed partial class Snapshot
        {
            /// <summary>
            /// Kept out of JSON serialization of the snapshot.
            /// </summary>
            [JsonIgnore]
            internal string LocalLicenseLabel { get; set; }
            public bool AutomaticLicenseDeliveryReady { get; set; }
            public string RequiredDiscoveryContract { get; set; }
            public string LicenseKind { get; set; }
            public string HintRecoveryId { get; set; }
            public string HintRecoveryStatus { get; set; }
            public string DriverSessionId { get; set; }
            public string SharedContractSha256 { get; set; }
            public DateTime? AuthenticatedAwsContactUtc { get; set; }
            public bool AuthenticatedAwsOnline { get; set; }
            public string LicenseCheckStatus { get; set; }
            public DateTime? LicenseCheckUtc { get; set; }
            public string AwsReachability { get; set; }
            public DateTime? AwsReachabilityUtc { get; set; }
            public bool LicenseCheckInProgress { get; set; }
            public int NextAutomaticCheckMinutes { get; set; }
            public string PackageCode { get; set; }
            public string PackageName { get; set; }
            public string DriverVersion { get; set; }
            public string BuildId { get; set; }
            public string CloudRecoveryProblem { get; set; }
            public string CloudSavedEventId { get; set; }
            public long? CloudSavedOperationSequence { get; set; }
            public long CloudSequenceSeen { get; set; }
            public long LocalGeneration { get; set; }
            public long SavedReceiptGeneration { get; set; }
            public long SavedControlGeneration { get; set; }
            public long? OriginalReceiptGeneration { get; set; }
            public string CloudProtocol { get; set; }
            public string CloudOutcome { get; set; }
            public bool CloudAcknowledged { get; set; }
            public bool CloudHasOperationCapability { get; set; }
            public bool CloudHasAcknowledgementCapability { get; set; }
            public bool CloudHasSavedActivationCredential { get; set; }
            public string LastCloudAction { get; set; }
            public string LastCloudRequestId { get; set; }
            public int? LastCloudHttpStatusCode { get; set; }
            public DateTime? LastCloudAttemptUtc { get; set; }
            public string LastCloudAttemptCategory { get; set; }
            public string LocalOperation { get; set; }
            public bool LocalOperationPending { get; set; }
            public bool CanRetryDeactivation { get; set; }
            public bool DeactivationAllowed { get; set; }
            public string Status { get; set; }
            public string ConnectivityStatus { get; set; }
            public string Message { get; set; }
            public string ProcessorMac { get; set; }
            public string ProcessorModel { get; set; }
            public string ProcessorSerial { get; set; }
            public string ProcessorFingerprint { get; set; }
            public string MaskedLicenseKey { get; set; }
            public bool KeyConfigured { get; set; }
            public bool RenewalAllowed { get; set; }
            public int NextCheckInMinutes { get; set; }
            public bool CloudActionPending { get; set; }
            public string CloudConfirmationState { get; set; }
            public int CloudConfirmationSeconds { get; set; }
            public bool RuntimeLicensed { get; set; }
            public bool CommissioningTrialActive { get; set; }
        }
    }
}
