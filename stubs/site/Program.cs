// Stand-in for the Vermont Medicaid website, bound to 127.0.0.1 on the port of the script's TestingUrl.
// It works from the data folder given as its argument: accounts.txt (lines "user password", with
// " expired" after an expired one), inbox/ (each upload in a folder named by its tracking number),
// outbox.txt (lines "file type MM/dd/yyyy status") and outbox/ (the files on offer).
using System.Collections.Concurrent;

string data = Path.GetFullPath(args[0]);
string accountsFile = Path.Combine(data, "accounts.txt");
string outboxFile = Path.Combine(data, "outbox.txt");
string inbox = Directory.CreateDirectory(Path.Combine(data, "inbox")).FullName;
var sessions = new ConcurrentDictionary<string, string>();

const string Login = "<form method='post' action='login'>User name <input name='txtUserName'> Password <input type='password' name='txtPassword'> <input type='submit' name='btnLogin' value='Log In'></form>";
const string Menu = "<p><a href='upload'>Upload Files</a> <a href='download'>Download Files</a> <a href='logoff'>logoff</a></p>";
const string ChangeForm = "<form method='post' action='change'>New password <input type='password' name='txtNewPassword'> Confirm <input type='password' name='txtConfirmPassword'> Answer 1 <input name='txtAnswer1'> Answer 2 <input name='txtAnswer2'> <input type='submit' name='btnUpdate' value='Update'></form>";
const string DownloadForm = "<form method='post' action='download'>Status <select name='ddlStatus'><option>New</option><option>All</option></select> Show <select name='ddlMaxFiles'><option value='10'>10 files</option><option value='100'>100 files</option></select> <input type='submit' name='btnSearch' value='Search'></form>";
string upload = "<form method='post' action='upload' enctype='multipart/form-data'>" + string.Concat(Enumerable.Range(1, 5).Select(n => $"<input type='file' name='File{n}'>")) + "<input type='submit' name='btnSend' value='Send'></form>";

IResult Page(string body) => Results.Content("<html><body>" + body + "</body></html>", "text/html");
string[][] Read(string file) => File.Exists(file) ? File.ReadAllLines(file).Where(line => line.Trim() != "").Select(line => line.Trim().Split(' ')).ToArray() : [];
void Write(string file, IEnumerable<string[]> rows) => File.WriteAllLines(file, rows.Select(row => string.Join(" ", row)));
string User(HttpContext context) => context.Request.Cookies.TryGetValue("session", out string id) && sessions.TryGetValue(id, out string user) ? user : null;
IResult LoggedIn(HttpContext context, Func<string, IResult> page) => User(context) is string user ? page(user) : Page(Login);

var app = WebApplication.Create();
app.MapGet("/", () => Page(Login));
app.MapPost("/login", (HttpContext context) =>
{
    string user = context.Request.Form["txtUserName"], password = context.Request.Form["txtPassword"];
    if (user == "") return Page("<p>Validation Error: User name is required</p>" + Login);
    if (password == "") return Page("<p>Validation Error: Password is required</p>" + Login);
    string[] account = Read(accountsFile).FirstOrDefault(row => row[0] == user && row[1] == password);
    if (account == null) return Page("<p>Validation Error: Invalid user name or password</p>" + Login);
    string id = Guid.NewGuid().ToString("N");
    sessions[id] = user;
    context.Response.Cookies.Append("session", id);
    return account.Contains("expired") ? Page("<p>Your password has expired</p>" + ChangeForm) : Page("<p>Welcome " + user + "</p>" + Menu);
});
app.MapPost("/change", (HttpContext context) => LoggedIn(context, user =>
{
    string password = context.Request.Form["txtNewPassword"];
    if (password == "" || password != context.Request.Form["txtConfirmPassword"]) return Page("<p>The new passwords do not match</p>" + ChangeForm);
    Write(accountsFile, Read(accountsFile).Select(row => row[0] == user ? [user, password] : row));
    return Page("<p>Your password has been successfully changed</p>" + Menu);
}));
app.MapGet("/upload", (HttpContext context) => LoggedIn(context, user => Page(upload + Menu)));
app.MapPost("/upload", (HttpContext context) => LoggedIn(context, user =>
{
    string tracking = (Directory.GetDirectories(inbox).Length + 1).ToString("D10");
    string folder = Directory.CreateDirectory(Path.Combine(inbox, tracking)).FullName;
    foreach (IFormFile file in context.Request.Form.Files)
    {
        using FileStream stream = File.Create(Path.Combine(folder, Path.GetFileName(file.FileName)));
        file.CopyTo(stream);
    }
    return Page("<p>Uploaded successfully</p><p>Tracking Number: " + tracking + "</p>" + Menu);
}));
app.MapGet("/download", (HttpContext context) => LoggedIn(context, user => Page(DownloadForm + Menu)));
app.MapPost("/download", (HttpContext context) => LoggedIn(context, user =>
{
    var rows = Read(outboxFile).Where(row => context.Request.Form["ddlStatus"] == "All" || row[3] == "New").Take(int.Parse(context.Request.Form["ddlMaxFiles"]));
    return Page(DownloadForm + "<table>" + string.Concat(rows.Select(row => $"<tr><td>{row[0]}</td><td>{row[1]}</td><td>{row[2]}</td><td>{row[3]}</td><td><a href='file?name={row[0]}'>ZIP</a></td></tr>")) + "</table>" + Menu);
}));
app.MapGet("/file", (HttpContext context, string name) => LoggedIn(context, user =>
{
    Write(outboxFile, Read(outboxFile).Select(row => row[0] == name ? [row[0], row[1], row[2], "Downloaded"] : row));
    return Results.File(Path.Combine(data, "outbox", name), "application/octet-stream", name);
}));
app.MapGet("/logoff", (HttpContext context) =>
{
    sessions.TryRemove(context.Request.Cookies["session"] ?? "", out _);
    return Page("<p>You have been logged off</p>" + Login);
});
app.Run("http://127.0.0.1:5180");
