/*
 * Drives the Bitwarden CLI as a child process to unlock a vault, list and read items, and create
 * or edit login and SSH-key items tied to connection profiles. Every call goes through Run, which
 * starts bw with a cleaned environment, a private data directory and the session token held in the
 * token field. Ensure must succeed before List, Password, GetOrCreateKey, SaveLogin or
 * ImportExistingKey, since they need Unlocked; Lock and Forget clear the token. Writes follow one
 * pattern: fill the CLI's item template, create or edit, sync, then read the item back and compare
 * it before reporting success.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
namespace InfraPilot;
sealed class NativeVault
{
    /// <summary>
    /// The session token lives only in memory; Unlocked is simply a non-empty token. Forget clears
    /// this copy without telling the CLI, so the CLI itself may stay unlocked.
    /// </summary>
    const string ServerUrl="https://vault.jalleno.pl"; string token=""; public bool Unlocked=>token.Length>0; public string Session=>token; public void Forget()=>token="";
    static string Exe()
    {
        // The WinGet links folder is tried before PATH, so a WinGet install wins over any other
        // bw.exe.
        string?p=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Microsoft\\WinGet\\Links\\bw.exe");if(File.Exists(p))return p;
        // PATH entries may be quoted, so quotes are trimmed. An entry that throws while building
        // or probing the path is skipped rather than aborting the search.
        foreach(string? d in(Environment.GetEnvironmentVariable("PATH")??"").Split(Path.PathSeparator))if(d.Length>0)try{string c=Path.Combine(d.Trim('\"'),"bw.exe");if(File.Exists(c))return c;}catch{}
        throw new FileNotFoundException("Brak Bitwarden CLI. Zainstaluj Bitwarden.CLI.");
    }
    async Task<string> Run(string[]a,CancellationToken ct,string?input=null,string?password=null,bool useToken=true)
    {
        // BITWARDENCLI_APPDATA_DIR (set below) points at this folder, which keeps the CLI's login
        // state under the program's base path.
        string d=Path.Combine(Program.BasePath,"VaultCLI");Directory.CreateDirectory(d);
        var s=new ProcessStartInfo(Exe()){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true};foreach(string x in a)s.ArgumentList.Add(x);
        // Inherited credential variables are removed so the child sees only the token and password
        // this method sets explicitly.
        foreach(string n in new[]{"BW_SESSION","BW_PASSWORD","JALLENO_BW_PASSWORD","BW_CLIENTID","BW_CLIENTSECRET","JALLENO_VAULT_SESSION"})s.Environment.Remove(n);
        // The password travels in an environment variable rather than in the arguments; Ensure's
        // unlock passes that variable's name through --passwordenv.
        s.Environment["BITWARDENCLI_APPDATA_DIR"]=d;if(useToken&&Unlocked)s.Environment["BW_SESSION"]=token;if(password!=null)s.Environment["JALLENO_BW_PASSWORD"]=password;
        // The linked source stops the run when the caller cancels or after 60 seconds, whichever
        // comes first.
        using var cancel=CancellationTokenSource.CreateLinkedTokenSource(ct);cancel.CancelAfter(TimeSpan.FromSeconds(60));using var p=Process.Start(s)??throw new IOException("Nie uruchomiono Bitwarden CLI.");
        // Stdout and stderr are read concurrently before writing input, so a child that fills one
        // pipe cannot block while this side waits on another.
        try{var outTask=p.StandardOutput.ReadToEndAsync(cancel.Token);var errTask=p.StandardError.ReadToEndAsync(cancel.Token);if(input!=null){await p.StandardInput.WriteAsync(input.AsMemory(),cancel.Token);}
            // Closing stdin gives the CLI end-of-input even when nothing was written.
            p.StandardInput.Close();await p.WaitForExitAsync(cancel.Token);string o=await outTask,e=await errTask;if(p.ExitCode!=0){
                // Keep the actionable failure without exposing command arguments or stored data.
                var match=Regex.Match(e+"\n"+o,"(?i)(?:HTTP(?: status)?|status(?:Code)?|response(?: status)?|code)\\s*[:= ]\\s*([45][0-9]{2})");
                // Only the verb is echoed, plus the subcommand for get, list, create and edit. For
                // example, ["get","item",id] reports "get item", so item IDs and payloads never
                // reach the message. The regex adds a 4xx or 5xx status found in the CLI output.
                throw new IOException("Bitwarden CLI ["+string.Join(" ",a.Take(a[0]is"get"or"list"or"create"or"edit"?2:1))+"]: kod "+p.ExitCode+(match.Success?" / HTTP "+match.Groups[1].Value:"")+". Szczegóły ukryto, aby nie ujawniać sekretów.");}
            // On any failure, including timeout, the process tree is killed if still running, and
            // the original exception is rethrown.
            return o.Trim();}catch{try{if(!p.HasExited)p.Kill(true);}catch{}throw;}
    }
    static JsonNode Parse(string?v)=>JsonNode.Parse(v)??throw new InvalidDataException("Brak JSON z CLI.");
    public static string Text(JsonNode?n,string key)=>n?[key]?.ToString()??"";
    static bool IsLogin(JsonNode n)=>Text(n,"type")=="1"&&string.IsNullOrEmpty(Text(n,"deletedDate"))&&n?["login"]is JsonObject;
    /// <summary>
    /// The ID must be a hyphenated GUID ("D" format) before it is used as a CLI argument or
    /// returned.
    /// </summary>
    static string Id(JsonNode n){string s=Text(n,"id");if(!Guid.TryParseExact(s,"D",out _))throw new InvalidDataException("Nieprawidłowy identyfikator wpisu.");return s;}
    /// <summary>
    /// A trailing slash on the CLI's serverUrl is ignored, and case does not matter.
    /// </summary>
    static void CheckServer(JsonNode st){if(!string.Equals(Text(st,"serverUrl").TrimEnd('/'),ServerUrl,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("CLI nie korzysta z https://vault.jalleno.pl. Skonfiguruj konto w Sejf → Konto CLI.");}
    /// <summary>
    /// The server is checked only once the CLI reports something other than "unauthenticated".
    /// </summary>
    internal async Task<string>Status(CancellationToken ct){var st=Parse(await Run(new[]{"status"},ct));string s=Text(st,"status");if(s is not"unauthenticated")CheckServer(st);return s;}
    internal async Task ImportExistingKey(Profile p,string privateKey,CancellationToken ct)
    {
        // Allowed only in the Admin edition, for Key-mode profiles whose key storage is not Local.
        if(Program.Edition!="Admin"||p.Mode!="Key"||p.KeyStorage.Equals("Local",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Import do sejfu jest dostępny dla profilu kluczowego Vault w edycji Admin.");
        string pub=WindowsSecrets.PublicKey(p),name=$"SSH - {p.Group} - {p.Host}:{p.Port} - {p.User}";
        // Deleted items are skipped. A stored public key that fails to normalize is ignored, but a
        // matching one throws, because the catch clauses do not take InvalidOperationException. A
        // name collision also stops the import.
        foreach(JsonNode? n in await List(ct)){if(Text(n,"deletedDate").Length>0)continue;string existing=Text(n?["sshKey"],"publicKey");if(Text(n,"type")=="5"&&existing.Length>0){try{if(WindowsSecrets.NormalizeKey(existing)==pub)throw new InvalidOperationException("Ten klucz już istnieje w sejfie. Zsynchronizuj Bitwarden Desktop zamiast tworzyć duplikat.");}catch(InvalidDataException){}catch(FormatException){}}if(Text(n,"name")==name)throw new InvalidOperationException("W sejfie istnieje wpis o tej nazwie. Nie nadpisano go.");}
        var item=Parse(await Run(new[]{"get","template","item"},ct));item["type"]=5;item["name"]=name;item["notes"]="InfraPilot – import istniejącego klucza ED25519";item["sshKey"]=new JsonObject{["privateKey"]=privateKey,["publicKey"]=pub,["keyFingerprint"]=NativeOnboarding.Fp(pub)};
        // The item JSON is Base64-encoded and sent on stdin. After sync, the saved item is read
        // back and its type, public key and trimmed private key must all match.
        var created=Parse(await Run(new[]{"create","item"},ct,Convert.ToBase64String(Encoding.UTF8.GetBytes(item.ToJsonString()))));string id=Id(created);await Run(new[]{"sync"},ct);var check=Parse(await Run(new[]{"get","item",id},ct));if(Text(check,"type")!="5"||WindowsSecrets.NormalizeKey(Text(check["sshKey"],"publicKey"))!=pub||Text(check["sshKey"],"privateKey").Trim()!=privateKey.Trim())throw new IOException("Nie potwierdzono zapisu. Sprawdź sejf przed ponownym importem.");
    }
    public async Task Ensure(Form owner,CancellationToken ct)
    {
        // A token is reused only while the CLI also reports "unlocked". Otherwise the stale token
        // is dropped before prompting.
        var st=Parse(await Run(new[]{"status"},ct));CheckServer(st);if(Unlocked&&Text(st,"status")=="unlocked")return;Forget();if(Text(st,"status")=="unauthenticated")throw new InvalidOperationException("Najpierw Sejf → Zaloguj CLI.");
        string pw=NativeScripts.Ask(owner,"Hasło główne: "+Text(st,"userEmail"),"",true);if(string.IsNullOrEmpty(pw))throw new OperationCanceledException();
        // The token is taken only if the raw output is 32 to 512 characters from the Base64 and
        // URL-safe set. Anything else, such as a prompt or message, is rejected.
        string raw=await Run(new[]{"unlock","--passwordenv","JALLENO_BW_PASSWORD","--raw"},ct,password:pw,useToken:false);if(!Regex.IsMatch(raw,"^[A-Za-z0-9+/=_-]{32,512}$"))throw new InvalidDataException("CLI nie zwrócił sesji.");token=raw;
    }
    public async Task Lock(CancellationToken ct)
    {
        // The finally block clears the token even when the lock command fails or is cancelled.
        try{if(Unlocked)await Run(new[]{"lock"},ct);}finally{Forget();}
    }
    public async Task<JsonArray>List(CancellationToken ct)
    {
        // A sync runs first, so the list reflects the server and not a stale local cache.
        if(!Unlocked)throw new InvalidOperationException("Sejf zablokowany.");await Run(new[]{"sync"},ct);return Parse(await Run(new[]{"list","items"},ct))as JsonArray??throw new InvalidDataException("Nieprawidłowa lista wpisów.");
    }
    static string ItemName(Profile p)=>$"LOGIN - {p.Mode} - {p.Group} - {p.Host}:{p.Port} - {p.User}";
    static string ItemUri(Profile p)=>p.Mode is"HTTP"or"HTTPS"?p.WebUrl:(p.Mode=="RDP"?"rdp":"ssh")+"://"+Catalog.Bracket(p.Host)+":"+p.Port.ToString();
    /// <summary>
    /// An item matches when it is a live login item with the profile's username and either carries
    /// the exact generated name (non-web modes) or has a URI with the same scheme, host and port.
    /// Only HTTP, HTTPS, RDP and Password modes reach the URI check.
    /// </summary>
    public static bool Match(JsonNode item,Profile p)
    {
        // NAS-key profiles are matched as Password profiles, so they share items with password
        // logins.
        if(SshPlatform.NasKey(p))p=p with{Mode="Password"};
        if(!IsLogin(item)||Text(item["login"],"username")!=p.User)return false;
        if(p.Mode is not("HTTP"or"HTTPS")&&Text(item,"name")==ItemName(p))return true;
        if(p.Mode is not("HTTP"or"HTTPS"or"RDP"or"Password"))return false;
        var uris=item["login"]?["uris"]as JsonArray;if(uris==null)return false;
        foreach(JsonNode? u in uris){string match=Text(u,"match");if(match is"4"or"5")continue;if(Uri.TryCreate(Text(u,"uri"),UriKind.Absolute,out var stored)&&stored.UserInfo.Length==0){var expected=new Uri(ItemUri(p));if(stored.Scheme==expected.Scheme&&stored.Host.Equals(expected.Host,StringComparison.OrdinalIgnoreCase)){int sp=stored.Port<0?p.Mode=="RDP"?3389:22:stored.Port,ep=expected.Port<0?p.Mode=="RDP"?3389:22:expected.Port;if(sp==ep)return true;}}}
        return false;
    }
    public async Task<string> Password(Profile p,CancellationToken ct)
    {
        if(!Unlocked||!Guid.TryParseExact(p.VaultId,"D",out _))throw new InvalidOperationException("Brak powiązania sejfu.");
        // The bound item is re-checked with Match, so a VaultId pointing at another entry never
        // yields its password.
        var item=Parse(await Run(new[]{"get","item",p.VaultId},ct));if(!Match(item,p))throw new InvalidDataException("Wpis sejfu nie odpowiada profilowi.");string password=Text(item["login"],"password");if(password.Length==0)throw new InvalidDataException("Brak hasła we wpisie.");return password;
    }
    public async Task<string> GetOrCreateKey(string name,CancellationToken ct)
    {
        // Only non-deleted items with the exact name count, and more than one is an error instead
        // of a guess.
        var items=(await List(ct)).Where(n=>Text(n,"name")==name&&Text(n,"deletedDate").Length==0).OfType<JsonNode>().ToArray();if(items.Length>1)throw new InvalidDataException("Duplikaty klucza w sejfie.");
        if(items.Length==1){var old=items[0];if(Text(old,"type")!="5"||Text(old["sshKey"],"privateKey").Length==0)throw new InvalidDataException("Istniejący wpis nie jest kluczem SSH.");return WindowsSecrets.NormalizeKey(Text(old["sshKey"],"publicKey"));}
        // The fingerprint is SHA-256 over the decoded key blob (the second space-separated field
        // of the public key), Base64 without padding, prefixed "SHA256:".
        var key=await NativeOnboarding.Generate(false,ct);var fp="SHA256:"+Convert.ToBase64String(SHA256.HashData(Convert.FromBase64String(key.Pub.Split(' ')[1]))).TrimEnd('=');
        var item=Parse(await Run(new[]{"get","template","item"},ct));item["type"]=5;item["name"]=name;item["notes"]="InfraPilot – dedykowany klucz ED25519";item["sshKey"]=new JsonObject{["privateKey"]=key.Priv,["publicKey"]=key.Pub,["keyFingerprint"]=fp};
        var created=Parse(await Run(new[]{"create","item"},ct,Convert.ToBase64String(Encoding.UTF8.GetBytes(item.ToJsonString()))));string id=Id(created);await Run(new[]{"sync"},ct);
        // The new public key is returned only after read-back confirms the stored key.
        var check=Parse(await Run(new[]{"get","item",id},ct));if(Text(check,"type")!="5"||WindowsSecrets.NormalizeKey(Text(check["sshKey"],"publicKey"))!=key.Pub||Text(check["sshKey"],"privateKey").Trim()!=key.Priv.Trim())throw new InvalidDataException("Nie potwierdzono zapisu klucza. Nie zmieniono serwera.");return key.Pub;
    }
    public async Task<string> SaveLogin(Form owner,Profile p,string password,CancellationToken ct)
    {
        if(SshPlatform.NasKey(p))p=p with{Mode="Password"};
        var items=(await List(ct)).Where(n=>Match(n,p)).OfType<JsonNode>().ToArray();JsonNode? target=null;
        // Wrapping VaultId in a JsonObject runs it through Id, so a non-GUID value throws before
        // reaching the CLI.
        if(p.VaultId.Length>0){target=Parse(await Run(new[]{"get","item",Id(new JsonObject{["id"]=p.VaultId})},ct));if(!Match(target,p))throw new InvalidDataException("Powiązany wpis nie odpowiada profilowi. Odłącz go przed zmianą.");}
        else if(items.Length>1){using var form=new Form{Text="Wybierz istniejący wpis",Width=600,Height=350,StartPosition=FormStartPosition.CenterParent};var lst=new ListBox{Dock=DockStyle.Fill};foreach(var i in items)lst.Items.Add(Text(i,"name")+" | "+Id(i));var ok=new Button{Text="Wybierz",Dock=DockStyle.Bottom,DialogResult=DialogResult.OK};form.Controls.Add(lst);form.Controls.Add(ok);form.AcceptButton=ok;if(form.ShowDialog(owner)!=DialogResult.OK||lst.SelectedIndex<0)throw new OperationCanceledException();target=items[lst.SelectedIndex];}
        else if(items.Length==1)target=items[0];
        // An empty password means link to an existing entry: the matched item's ID is returned
        // only if it already holds a password.
        if(password.Length==0){if(target==null||Text(target["login"],"password").Length==0)throw new InvalidDataException("Nie znaleziono pasującego wpisu z hasłem.");return Id(target);}
        // The confirmation defaults to No because the edited entry may serve other profiles.
        string? editId=null;if(target!=null){if(MessageBox.Show(owner,"Zaktualizować hasło w istniejącym wpisie? Może być używany przez inne profile.","Vaultwarden",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)throw new OperationCanceledException();editId=Id(target);target["login"]!["password"]=password;}
        else{target=Parse(await Run(new[]{"get","template","item"},ct));target["type"]=1;target["name"]=p.Mode is"HTTP"or"HTTPS"?p.Name:ItemName(p);target["notes"]="InfraPilot – profil "+p.Name;target["login"]=new JsonObject{["username"]=p.User,["password"]=password,["uris"]=p.Mode is"HTTP"or"HTTPS"or"RDP"or"Password"?new JsonArray(new JsonObject{["uri"]=ItemUri(p),["match"]=p.Mode is"HTTP"or"HTTPS"&&new Uri(p.WebUrl).AbsolutePath=="/"?2:3}):new JsonArray()};}
        // The edit goes to the existing ID and the create to a new item. Either way, the ID in the
        // CLI's response is the one verified.
        var created=Parse(await Run(editId==null?new[]{"create","item"}:new[]{"edit","item",editId},ct,Convert.ToBase64String(Encoding.UTF8.GetBytes(target.ToJsonString()))));string id=Id(created);
        // If any verification step fails, the error keeps the ID so the user can find the possibly
        // half-saved entry.
        try{await Run(new[]{"sync"},ct);var check=Parse(await Run(new[]{"get","item",id},ct));if(!Match(check,p)||Text(check["login"],"password")!=password)throw new InvalidDataException("Odczyt kontrolny niezgodny.");}
        catch(Exception ex){throw new IOException("CLI zwrócił ID wpisu "+id+", ale weryfikacja nie powiodła się. Sprawdź Bitwarden Desktop; ponów z pustym hasłem. "+ex.Message);}
        return id;
    }
}
