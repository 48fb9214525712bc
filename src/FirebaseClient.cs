/*
 * Signs in with the Firebase Auth REST endpoints, checks that the signed-in device is an enabled
 * receiver for the business and that a valid retention period is set, then streams the business's
 * events node and rebuilds it locally. SignIn must succeed first, because Run relies on the
 * refresh token and uid it stores in Settings. Each pass of Run refreshes the ID token, reads the
 * member and settings records, and opens the event stream. SseParser turns the stream into events,
 * EventTree applies each put or patch, and Snapshot reports the whole tree. Authorization failures
 * end Run, and other failures retry after a growing delay.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace WhishSync;

public sealed class FirebaseClient : IDisposable {
  /// <summary>
  /// The overall timeout is infinite because the event stream stays open for a long time, so each
  /// call sets its own limit with a linked 30-second token instead.
  /// </summary>
  private readonly HttpClient http=new(new SocketsHttpHandler{ConnectTimeout=TimeSpan.FromSeconds(20)}){Timeout=System.Threading.Timeout.InfiniteTimeSpan};
  private readonly Settings settings;
  private string token="";
  public event Action<string>? Status;
  /// <summary>
  /// The arguments are the current tree root, a flag that is true only for the first update on each
  /// connection, and the retention days read from settings.
  /// </summary>
  public event Action<JsonNode?,bool,int>? Snapshot;
  public event Action? CredentialsChanged;
  private readonly string authOrigin,tokenOrigin;private readonly string? emulatorNamespace;
  /// <summary>
  /// The two origins can be overridden, for example to point at an emulator, and a non-null
  /// namespace is added to every database URL as the ns parameter.
  /// </summary>
  public FirebaseClient(Settings settings,string authOrigin="https://identitytoolkit.googleapis.com",string tokenOrigin="https://securetoken.googleapis.com",string? emulatorNamespace=null){this.settings=settings;this.authOrigin=authOrigin;this.tokenOrigin=tokenOrigin;this.emulatorNamespace=emulatorNamespace;}

  public async Task SignIn(string email,string password,CancellationToken ct){
    using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(30));
    // The ID token is kept only in memory. The refresh token, uid and email go into settings, and
    // CredentialsChanged then tells the owner that they changed. Any non-success status becomes an
    // AuthorizationException.
    using var response=await http.PostAsJsonAsync(authOrigin+"/v1/accounts:signInWithPassword?key="+Uri.EscapeDataString(settings.ApiKey),new{email,password,returnSecureToken=true},timeout.Token);if(!response.IsSuccessStatusCode)throw new AuthorizationException("Sign-in failed. Check email/password and Firebase Email/Password settings.");var o=await response.Content.ReadFromJsonAsync<JsonObject>(timeout.Token)??throw new IOException("Invalid Auth response");token=o["idToken"]!.GetValue<string>();settings.RefreshToken=o["refreshToken"]!.GetValue<string>();settings.Uid=o["localId"]!.GetValue<string>();settings.Email=email;CredentialsChanged?.Invoke();
  }
  private async Task Refresh(CancellationToken ct){
    using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(30));
    // A 400, 401 or 403 status ends Run as a revoked session, while other HTTP errors are retried.
    // The uid check rejects a token for a different account from the one stored at sign-in.
    var form=new FormUrlEncodedContent(new Dictionary<string,string>{["grant_type"]="refresh_token",["refresh_token"]=settings.RefreshToken});using var response=await http.PostAsync(tokenOrigin+"/v1/token?key="+Uri.EscapeDataString(settings.ApiKey),form,timeout.Token);if(response.StatusCode is System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)throw new AuthorizationException("Device session revoked or expired. Sign in again.");response.EnsureSuccessStatusCode();var o=await response.Content.ReadFromJsonAsync<JsonObject>(timeout.Token)??throw new IOException("Invalid token response");if(settings.Uid!=o["user_id"]!.GetValue<string>())throw new AuthorizationException("Account identity changed");token=o["id_token"]!.GetValue<string>();settings.RefreshToken=o["refresh_token"]!.GetValue<string>();CredentialsChanged?.Invoke();
  }
  /// <summary>
  /// Every path is scoped under businesses/{BusinessId}, with the token in the auth query
  /// parameter. The path itself is not escaped here, so callers escape their own segments.
  /// </summary>
  private string Url(string path)=>settings.DatabaseUrl.TrimEnd('/')+"/businesses/"+Uri.EscapeDataString(settings.BusinessId)+"/"+path+".json?auth="+Uri.EscapeDataString(token)+(emulatorNamespace is null?"":"&ns="+Uri.EscapeDataString(emulatorNamespace));
  /// <summary>
  /// A 401 or 403 status means the device lost access. A body of JSON null returns null.
  /// </summary>
  private async Task<JsonNode?> Read(string path,CancellationToken ct){using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(30));using var response=await http.GetAsync(Url(path),timeout.Token);if(response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)throw new AuthorizationException("Device is not authorized for this business");response.EnsureSuccessStatusCode();return JsonNode.Parse(await response.Content.ReadAsStringAsync(timeout.Token));}

  public async Task Run(CancellationToken ct){
    int attempt=0;
    while(!ct.IsCancellationRequested){
      try{
        Status?.Invoke("Connecting…");
        await Refresh(ct);
        // A missing enabled or role field compares unequal, so it counts as unauthorized. A
        // missing retentionDays becomes 0 and is rejected, as is any value outside 1 to 30.
        var member=await Read("members/"+Uri.EscapeDataString(settings.Uid),ct);if(member?["enabled"]?.GetValue<bool>()!=true||member?["role"]?.GetValue<string>()!="receiver")throw new AuthorizationException("Receiver authorization required or revoked");var policy=await Read("settings",ct);int days=policy?["retentionDays"]?.GetValue<int>()??0;if(days<1||days>30)throw new AuthorizationException("Owner must set retentionDays from 1 to 30");
        using var stream_cts=CancellationTokenSource.CreateLinkedTokenSource(ct);
        // After 50 minutes the stream is cancelled on purpose, and the loop comes back round to
        // refresh the ID token before its one-hour lifetime ends.
        stream_cts.CancelAfter(TimeSpan.FromMinutes(50));
        using var request=new HttpRequestMessage(HttpMethod.Get,Url("events"));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
        // ResponseHeadersRead lets the call return as soon as the headers arrive, instead of
        // trying to buffer a body that never ends.
        using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,stream_cts.Token);
        if(response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)throw new AuthorizationException("Access denied or revoked");
        response.EnsureSuccessStatusCode();
        // The backoff counter resets only after a connection succeeds.
        Status?.Invoke("Connected • listening for forwarded alerts");attempt=0;
        using var stream=await response.Content.ReadAsStreamAsync(stream_cts.Token);using var reader=new StreamReader(stream);
        // Each connection starts with an empty tree, because its first put carries the full node.
        var tree=new EventTree();bool initial=true;
        await SseParser.Read(reader,async(type,data)=>{
          // Event types other than put and patch are ignored.
          if(type is "cancel" or "auth_revoked")throw new AuthorizationException("Firebase authorization revoked. Check device membership and sign in again.");
          if(type is "put" or "patch"){
            var envelope=JsonNode.Parse(data)??throw new IOException("Invalid stream envelope");
            tree.Apply(type,envelope["path"]!.GetValue<string>(),envelope["data"]);
            // The handler gets the live Root object, which later updates change in place.
            Snapshot?.Invoke(tree.Root,initial,days);initial=false;
          }
          await Task.CompletedTask;
        },stream_cts.Token);
        // A stream that ends normally is treated as a network failure, so the loop backs off and
        // reconnects.
        throw new IOException("Stream closed");
      }catch(AuthorizationException ex){Status?.Invoke(ex.Message);break;}
      catch(OperationCanceledException) when(ct.IsCancellationRequested){break;}
      catch(OperationCanceledException){Status?.Invoke("Renewing connection…");}
      catch(Exception){Status?.Invoke("Offline • reconnecting; retained events restore automatically");attempt++;}
      // The delay is min(60, 2^min(attempt,6)) seconds plus up to one second of jitter. So attempt
      // 0 waits about 1 second, attempt 3 about 8, and attempt 6 or more 60. If ct is cancelled
      // here, the exception leaves Run.
      await Task.Delay(TimeSpan.FromSeconds(Math.Min(60,Math.Pow(2,Math.Min(attempt,6)))+Random.Shared.NextDouble()),ct);
    }
  }
  public void Dispose()=>http.Dispose();
}

public static class SseParser {
  public static async Task Read(TextReader reader,Func<string,string,Task> receive,CancellationToken ct){
    string type="message";var data=new System.Text.StringBuilder();
    // A line that does not arrive within 90 seconds raises TimeoutException, which Run treats as
    // going offline. A null line ends the loop, and any data not followed by a blank line is
    // dropped.
    while(await reader.ReadLineAsync(ct).AsTask().WaitAsync(TimeSpan.FromSeconds(90),ct) is {} line){
      // A blank line sends the collected data lines, joined by newlines, and resets the type to
      // message. For example, "data: {…}" becomes field data, with its one leading space removed.
      if(line.Length==0){if(data.Length>0)await receive(type,data.ToString().TrimEnd('\n'));type="message";data.Clear();}
      else if(line.StartsWith(':')) continue;
      else{var colon=line.IndexOf(':');var field=colon<0?line:line[..colon];var value=colon<0?"":line[(colon+1)..];if(value.StartsWith(' '))value=value[1..];if(field=="event")type=value;else if(field=="data")data.Append(value).Append('\n');}
    }
  }
}

public sealed class EventTree {
  public JsonNode? Root{get;private set;}
  public void Apply(string type,string path,JsonNode? value){
    // Each key of a patch object is written as its own put. For example, path "/" with key e1
    // becomes "/e1".
    if(type=="patch" && value is JsonObject patch){foreach(var pair in patch)Put(path.TrimEnd('/')+"/"+pair.Key,pair.Value);return;}
    Put(path,value);
  }
  private void Put(string path,JsonNode? value){
    // An empty path, such as "/", replaces the whole root.
    var parts=path.Split('/',StringSplitOptions.RemoveEmptyEntries);if(parts.Length==0){Root=value?.DeepClone();return;}
    JsonNode node=Root??=new JsonObject();
    // Missing or non-object steps along the path are replaced with new objects.
    for(int i=0;i<parts.Length-1;i++){if(node[parts[i]] is not JsonObject)node[parts[i]]=new JsonObject();node=node[parts[i]]!;}
    // A null value deletes the key. Other values are deep-cloned, because a JsonNode can belong to
    // only one parent.
    if(value is null)(node as JsonObject)?.Remove(parts[^1]);else node[parts[^1]]=value.DeepClone();
  }
}
