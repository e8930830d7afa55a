/*
 * Gathers health snapshots from registered package roots, rolls them into one diagnostics payload,
 * and tracks what the server has acknowledged. Register and Remove maintain the owner map under a
 * shared lock. Prepare builds a pending payload once through Observe and returns copies of it
 * until Accept validates a matching response, records error counts, fingerprint and interval, and
 * clears it. HasReportableChanges recomputes the fingerprint and compares it with the last
 * accepted one, leaving pending and accepted state alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace PririVio.Licensing {
 internal sealed class PackageDiagnosticsExchange:IDiagnosticsExchange,IDiagnosticsCadence,IDisposable{
  readonly object _sync=new object();
  readonly Dictionary<string,PackageInstance> _owners=new Dictionary<string,PackageInstance>();
  /// <summary>
  /// Last acknowledged error count per owner, raised only by Accept. Observe treats a lower current
  /// count as a regression and marks the snapshot incomplete.
  /// </summary>
  readonly Dictionary<string,long> _acknowledgedErrors=new Dictionary<string,long>();
  readonly PackageDefinition _definition;readonly PririVioLicenseClient _client;readonly PririVioDiagnosticsReporter _mapper;
  /// <summary>
  /// Random per-instance identifier, sent as reporter_id in diagnostic_sources.
  /// </summary>
  readonly string _reporter=Guid.NewGuid().ToString("N");
  /// <summary>
  /// The pending payload and its captured counts, fingerprint and interval survive failed
  /// deliveries, so each Prepare resends the same payload until Accept succeeds.
  /// </summary>
  bool _disposed;JObject _pending;Dictionary<string,long> _capturedErrors;string _acceptedFingerprint;string _pendingFingerprint;long _pendingInterval;
  /// <summary>
  /// True only after a successful Accept, and reset by the next Prepare or Accept call.
  /// </summary>
  public bool LastDeliveryAccepted{get;private set;}
  public long AcceptedIntervalMilliseconds{get;private set;}
  internal PackageDiagnosticsExchange(PackageDefinition definition,PririVioLicenseClient client){_definition=definition;_client=client;_mapper=new PririVioDiagnosticsReporter(client,definition.Version,definition.Port,null);}
  /// <summary>
  /// Throws on a SourceId that is already registered or after Dispose.
  /// </summary>
  internal void Register(PackageInstance owner){lock(_sync){if(_disposed||_owners.ContainsKey(owner.SourceId))throw new InvalidOperationException("Duplicate or disposed package root.");_owners.Add(owner.SourceId,owner);}}
  /// <summary>
  /// Removes the entry only if this exact instance is registered, so a stale Remove cannot evict a
  /// newer root with the same SourceId. The owner's acknowledged count is dropped as well.
  /// </summary>
  internal void Remove(PackageInstance owner){lock(_sync){PackageInstance current;if(_owners.TryGetValue(owner.SourceId,out current)&&ReferenceEquals(current,owner)){_owners.Remove(owner.SourceId);_acknowledgedErrors.Remove(owner.Owner);}}}
  /// <summary>
  /// Roots are copied under the lock and applied outside it. The non-short-circuit &amp;= still
  /// applies every root after one fails. Returns false when disposed or when no roots are
  /// registered.
  /// </summary>
  internal bool ConfirmRestriction(){PackageInstance[] roots;lock(_sync){if(_disposed||_owners.Count==0)return false;roots=_owners.Values.ToArray();}var ok=true;foreach(var root in roots)ok&=root.ApplyCurrentPermission();return ok;}
  public PririVioDiagnosticsReporter.TelemetryCredential Credential(){
   if(_definition.Credentials==null)throw new InvalidOperationException("Credential provisioning required.");return _definition.Credentials();
  }
  /// <summary>
  /// Reads _owners and _acknowledgedErrors without locking, so callers must hold _sync, as all of
  /// them do. Ordinal SourceId order keeps descriptors and fingerprint stable.
  /// </summary>
  JObject Observe(out string fingerprint,out Dictionary<string,long> captured,out long interval){
   var roots=new List<PackageHealthSnapshot>();var descriptors=new JArray();captured=new Dictionary<string,long>();var complete=true;long aggregate=0;
   // A throwing ReadHealth, a null snapshot or an undefined enum value all become Unknown.
   foreach(var root in _owners.Values.OrderBy(x=>x.SourceId,StringComparer.Ordinal)){PackageHealthSnapshot snap;try{snap=root.ReadHealth();}catch{snap=null;}if(snap==null)snap=new PackageHealthSnapshot{State=PackageHealth.Unknown};if(!Enum.IsDefined(typeof(PackageHealth),snap.State))snap.State=PackageHealth.Unknown;roots.Add(snap);descriptors.Add(new JObject{["source_id"]=root.SourceId,["state"]=snap.State.ToString().ToLowerInvariant()});
    // A missing, negative or regressed count marks the set incomplete and is not captured. The
    // aggregate is clamped at int.MaxValue so the later int cast cannot overflow; counts 3 and 5
    // give 8.
    if(snap.ErrorCount==null||snap.ErrorCount.Value<0){complete=false;continue;}long acked;_acknowledgedErrors.TryGetValue(root.Owner,out acked);if(snap.ErrorCount.Value<acked){complete=false;continue;}captured[root.Owner]=snap.ErrorCount.Value;aggregate=Math.Min(2147483647,aggregate+snap.ErrorCount.Value);}
   string[] roster=null;try{roster=_definition.CompleteSourceRoster==null?null:_definition.CompleteSourceRoster();}catch{}
   // Exact needs at most 31 distinct 1–10 digit ids, each registered, with the roster length equal
   // to the owner count. Roster {"1","2"} with owners 1 and 2 is exact; an extra registered root 3
   // is not.
   var exact=roster!=null&&roster.Length<=31&&roster.Distinct().Count()==roster.Length&&roster.All(x=>x!=null&&Regex.IsMatch(x,"^[0-9]{1,10}$")&&_owners.ContainsKey(x))&&roster.Length==_owners.Count;complete&=exact;
   // An unapproved, partial, duplicate, too-large, or still-incomplete state set remains unknown.
   // A truthful offline result is exactly complete with zero member roots; loaded failure still wins.
   var rollup=PackageHealth.Unknown;
   // Precedence is Failed, then Offline, then (only when exact and none Unknown) Starting if any
   // root is starting, else Ready. The status text maps Failed to "Startup failed", Ready to
   // "Online" and otherwise uses the enum name.
   if(roots.Any(x=>x.State==PackageHealth.Failed))rollup=PackageHealth.Failed;else if(roots.Any(x=>x.State==PackageHealth.Offline))rollup=PackageHealth.Offline;else if(exact&&roots.Count==0)rollup=PackageHealth.Offline;else if(exact&&roots.All(x=>x.State!=PackageHealth.Unknown))rollup=roots.Any(x=>x.State==PackageHealth.Starting)?PackageHealth.Starting:PackageHealth.Ready;var status=rollup==PackageHealth.Failed?"Startup failed":rollup==PackageHealth.Ready?"Online":rollup.ToString();
   var snapshot=_client.GetSnapshot();var data=new PririVioDiagnosticsReporter.DiagnosticsData{Platform=_definition.Platform,Status=status};
   data.ProcessorFirmware=Consistent(roots.Select(x=>x.ProcessorFirmware));data.CrestronHomeVersion=Consistent(roots.Select(x=>x.CrestronHomeVersion));
   // The error count is reported only when every count is valid, the roster is exact and at least
   // one root exists.
   if(complete&&roots.Count>0)data.RuntimeErrorCount=(int)aggregate;
   // When a count is present, runtime_error_log is set to an empty string.
   var payload=_mapper.BuildPayload(snapshot,data,"package_health");payload.Remove("location");if(data.RuntimeErrorCount.HasValue)payload["runtime_error_log"]="";
   if(exact)payload["diagnostic_sources"]=new JObject{["version"]=1,["scope"]="loaded_assembly",["reporter_id"]=_reporter,["complete_snapshot"]=true,["active_count"]=descriptors.Count,["roots"]=descriptors};
   // Only a ready rollup with complete counts and no errors uses the longer healthy cadence.
   interval=rollup==PackageHealth.Ready&&complete&&aggregate==0?_definition.HealthyIntervalSeconds*1000L:60000L;payload["reporting_interval_seconds"]=interval/1000L;
   // Any change in rollup, roots, counts, license snapshot fields or versions changes this string,
   // which is what makes a state reportable.
   fingerprint=status+"|"+exact+"|"+descriptors+"|"+complete+"|"+aggregate+"|"+snapshot.RuntimeLicensed+"|"+snapshot.CommissioningTrialActive+"|"+snapshot.EntitlementStatus+"|"+snapshot.ActivationStatus+"|"+snapshot.Revoked+"|"+(data.ProcessorFirmware??"")+"|"+(data.CrestronHomeVersion??"");return payload;
  }
  /// <summary>
  /// Returns the one distinct non-blank value, or null when there are none or they disagree.
  /// {"1.0","1.0",""} gives "1.0"; {"1.0","2.0"} gives null.
  /// </summary>
  static string Consistent(IEnumerable<string> values){var distinct=values.Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal).ToArray();return distinct.Length==1?distinct[0]:null;}
  public JObject Prepare(){lock(_sync){if(_disposed)throw new ObjectDisposedException("PackageDiagnosticsExchange");LastDeliveryAccepted=false;
   // The MAC must be six uppercase hex pairs joined by colons. On failure the exception leaves
   // _pending in place.
   if(_pending==null)_pending=Observe(out _pendingFingerprint,out _capturedErrors,out _pendingInterval);if(!Regex.IsMatch((string)_pending["mac_address"]??"","^(?:[0-9A-F]{2}:){5}[0-9A-F]{2}$"))throw new InvalidOperationException("Valid processor MAC required.");
   // For AuthenticatedV2, a journal is attached once per pending payload. It must pass the shape
   // check, have version 1 and a registered source_id, have run_generation and sequence of at
   // least 1 and reset_generation of at least 0, and a 32-character lowercase hex run_id. A deep
   // copy is returned so callers cannot alter the pending payload.
   if(_definition.Transport==TelemetryTransport.AuthenticatedV2&&_pending["runtime_errors"]==null){if(_definition.SignedRuntime==null)throw new InvalidOperationException("Approved durable signed-runtime journal adapter required; flat signed errors are not stored by this receiver.");var journal=_definition.SignedRuntime.Prepare(_definition.Code,(string)_pending["mac_address"]);if(SignedSnapshotShape(journal)&&journal["version"]?.Type==JTokenType.Integer&&(int)journal["version"]==1&&journal["source_id"]?.Type==JTokenType.String&&_owners.ContainsKey((string)journal["source_id"])&&journal["run_generation"]?.Type==JTokenType.Integer&&(long)journal["run_generation"]>=1&&journal["sequence"]?.Type==JTokenType.Integer&&(long)journal["sequence"]>=1&&journal["reset_generation"]?.Type==JTokenType.Integer&&(long)journal["reset_generation"]>=0&&Regex.IsMatch((string)journal["run_id"]??"","^[0-9a-f]{32}$"))_pending["runtime_errors"]=journal.DeepClone();else throw new InvalidOperationException("Signed journal returned an invalid root/ordering binding.");}return (JObject)_pending.DeepClone();}}
  /// <summary>Read-only debounce predicate; Accept alone changes automatic transport state.</summary>
  public bool HasReportableChanges(){lock(_sync){if(_disposed)return false;string fingerprint;Dictionary<string,long> unused;long ignored;Observe(out fingerprint,out unused,out ignored);return fingerprint!=_acceptedFingerprint||_definition.SignedRuntime!=null&&_definition.SignedRuntime.HasPendingChanges;}}
  /// <summary>
  /// Needs status 200 or 201, "ok", and the package code and MAC echoed case-insensitively. Any
  /// rejection keeps the pending payload for retry. On success, counts are acknowledged only for
  /// still-owned owners, and the interval is forced to 60000 ms while the journal still has pending
  /// changes.
  /// </summary>
  public bool Accept(int status,JObject response){lock(_sync){LastDeliveryAccepted=false;if(_disposed||_pending==null||response==null||(status!=200&&status!=201)||(string)response["status"]!="ok"||!string.Equals((string)response["package_code"],(string)_pending["package_code"],StringComparison.OrdinalIgnoreCase)||!string.Equals((string)response["mac_address"],(string)_pending["mac_address"],StringComparison.OrdinalIgnoreCase))return false;
   // The ack must echo each binding field exactly and be accepted. A failed CommitAcknowledgement
   // also rejects the delivery.
   if(_definition.Transport==TelemetryTransport.AuthenticatedV2){var sent=_pending["runtime_errors"] as JObject;var ack=response["runtime_errors_ack"] as JObject;if(sent==null||ack==null||ack["accepted"]?.Type!=JTokenType.Boolean||!(bool)ack["accepted"]||new[]{"version","source_id","run_generation","run_id","sequence","reset_generation"}.Any(k=>!JToken.DeepEquals(sent[k],ack[k])))return false;if(!_definition.SignedRuntime.CommitAcknowledgement((JObject)sent.DeepClone(),(JObject)ack.DeepClone()))return false;}
   // Acknowledge only still-owned roots. A late stale response cannot resurrect a removed root.
   foreach(var item in _capturedErrors)if(_owners.Values.Any(x=>x.Owner==item.Key))_acknowledgedErrors[item.Key]=item.Value;_acceptedFingerprint=_pendingFingerprint;AcceptedIntervalMilliseconds=_pendingInterval;if(_definition.SignedRuntime!=null&&_definition.SignedRuntime.HasPendingChanges)AcceptedIntervalMilliseconds=60000;_pending=null;_capturedErrors=null;LastDeliveryAccepted=true;return true;}}
  /// <summary>
  /// After this, Prepare throws, HasReportableChanges returns false and Accept returns false.
  /// </summary>
  public void Dispose(){lock(_sync){_disposed=true;_owners.Clear();_pending=null;_mapper.Dispose();}}
  static bool SignedSnapshotShape(JObject value){
   // The journal must have exactly these twelve properties and no others.
   if(value==null)return false;var fields=new[]{"version","source_id","run_generation","run_id","sequence","reset_generation","observed_at","state","error_occurrences","distinct_error_groups","dropped_groups","groups"};
   if(value.Count!=fields.Length||value.Properties().Any(x=>!fields.Contains(x.Name)))return false;
   // Counters must be integers from 0 up to 2^53−1, the largest integer a double represents
   // exactly.
   foreach(var key in new[]{"error_occurrences","distinct_error_groups","dropped_groups"})if(value[key]?.Type!=JTokenType.Integer||(long)value[key]<0||(long)value[key]>9007199254740991)return false;
   if(!new[]{"starting","ready","failed","unknown"}.Contains((string)value["state"])||!UtcStamp(value["observed_at"]))return false;
   // At most 32 groups are allowed, and group keys must be unique.
   var groups=value["groups"] as JArray;if(groups==null||groups.Count>32)return false;var keys=new HashSet<string>();long occurrenceSum=0;int errorGroups=0;
   foreach(var token in groups){var group=token as JObject;var names=new[]{"key","category","code","severity","occurrences","first_seen","last_seen","sample"};if(group==null||group.Count!=names.Length||group.Properties().Any(x=>!names.Contains(x.Name)))return false;
    // Length limits apply per field. Only sample may be empty, and no field may contain control
    // characters.
    foreach(var text in new[]{new KeyValuePair<string,int>("key",64),new KeyValuePair<string,int>("category",32),new KeyValuePair<string,int>("code",64),new KeyValuePair<string,int>("sample",256)}){var raw=group[text.Key];if(raw?.Type!=JTokenType.String||((string)raw).Length>text.Value||((text.Key!="sample"&&((string)raw).Length==0)||((string)raw).Any(char.IsControl)))return false;}
    if(!keys.Add((string)group["key"])||!new[]{"error","warning"}.Contains((string)group["severity"])||group["occurrences"]?.Type!=JTokenType.Integer||(long)group["occurrences"]<1||(long)group["occurrences"]>9007199254740991||!UtcStamp(group["first_seen"])||!UtcStamp(group["last_seen"]))return false;
    if((string)group["severity"]=="error"){occurrenceSum+=(long)group["occurrences"];errorGroups++;}}
   // Only error-severity groups count toward the totals. Groups error 3, warning 2 and error 1
   // require error_occurrences of at least 4 and distinct_error_groups of at least 2.
   return (long)value["error_occurrences"]>=occurrenceSum&&(long)value["distinct_error_groups"]>=errorGroups;
  }
  /// <summary>
  /// The regex fixes the format: Z suffix and up to six fraction digits. The parse then rejects
  /// impossible values such as month 13.
  /// </summary>
  static bool UtcStamp(JToken value){DateTimeOffset parsed;return value!=null&&value.Type==JTokenType.String&&Regex.IsMatch((string)value,@"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(\.\d{1,6})?Z$")&&DateTimeOffset.TryParse((string)value,System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.RoundtripKind,out parsed);}
 }
}
