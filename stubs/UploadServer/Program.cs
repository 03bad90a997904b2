// Stand-in for the document server that ConsoleApp uploads to, which is not ours. It takes the
// multipart POST on any path, stores the part named "file" at <store>/<codeag>/<file name> and
// answers with one line naming what it stored.
var app = WebApplication.CreateBuilder(args).Build();
string store = app.Configuration["store"] ?? "store";

app.MapPost("/{**path}", async (HttpRequest request) => {
    var form = await request.ReadFormAsync();
    var file = form.Files["file"];
    string codeag = request.Headers["codeag"].ToString();
    // The client sends the file name in double quotes; it is stored without them.
    string name = file.FileName.Trim('"');
    string folder = Path.Combine(store, codeag);
    Directory.CreateDirectory(folder);
    using (var output = File.Create(Path.Combine(folder, name))) {
        await file.CopyToAsync(output);
    }
    return "Stored " + name + ": " + file.Length + " bytes, codeag " + codeag + "\n";
});

app.Run();
