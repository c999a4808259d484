// Does the host's part that the CLR profiler does in the real product: it calls the hooks of
// DotNetCoreProfiler where the profiler would inject them. The hooks keep per-thread state, so
// each request runs synchronously on the thread that started it.
using Microsoft.Data.Sqlite;
using telvoNia;

const string Db = "Data Source=orders.db";
using (var conn = new SqliteConnection(Db))
{
    conn.Open();
    var cmd = conn.CreateCommand();
    cmd.CommandText = "CREATE TABLE IF NOT EXISTS orders (id INTEGER PRIMARY KEY, item TEXT NOT NULL);" +
        "INSERT OR REPLACE INTO orders VALUES (1, 'tea'), (2, 'coffee');";
    cmd.ExecuteNonQuery();
}

var app = WebApplication.Create(args);

// The request hooks: CMpr when a request starts and when it ends, Meh for an unhandled error.
app.Use((ctx, next) =>
{
    DotNetCoreProfiler.CMpr(ctx, 1);
    try
    {
        next(ctx).GetAwaiter().GetResult();
    }
    catch (Exception e)
    {
        DotNetCoreProfiler.Meh(e);
        throw;
    }
    DotNetCoreProfiler.CMpr(ctx, 0);
    return Task.CompletedTask;
});

app.MapGet("/", (HttpContext ctx) => Traced(1, () =>
{
    ctx.Response.ContentType = "text/html";
    return ctx.Response.WriteAsync("<html><body><h1>Orders</h1><a href=\"/orders/1\">Order 1</a></body></html>\n");
}));

app.MapGet("/orders/{id}", (HttpContext ctx, long id) => Traced(2, () =>
{
    string item;
    try
    {
        item = ReadOrder(id);
    }
    catch (SqliteException e)
    {
        DotNetCoreProfiler.MDBECk(e);
        ctx.Response.StatusCode = 500;
        return Task.CompletedTask;
    }
    if (item == null)
        ctx.Response.StatusCode = 404;
    return ctx.Response.WriteAsync(item == null ? "no such order\n" : $"order {id}: {item}\n");
}));

app.MapGet("/call", (HttpContext ctx) => Traced(3, () =>
{
    using var client = new HttpClient();
    var request = new HttpRequestMessage(HttpMethod.Get, $"{ctx.Request.Scheme}://{ctx.Request.Host}/orders/1");
    DotNetCoreProfiler.Mhsct(request);
    using var response = client.Send(request);
    DotNetCoreProfiler.MsHRes(request);
    string body = new StreamReader(response.Content.ReadAsStream()).ReadToEnd();
    return ctx.Response.WriteAsync($"called /orders/1: {(int)response.StatusCode} {body}");
}));

app.Run();

// An injected method: its entry and exit reach the profiler as type 226.
static Task Traced(ulong functionId, Func<Task> body)
{
    DotNetCoreProfiler.Efn(functionId, 226);
    try
    {
        return body();
    }
    finally
    {
        DotNetCoreProfiler.Eefn(functionId, 226);
    }
}

static string ReadOrder(long id)
{
    using var conn = new SqliteConnection(Db);
    DotNetCoreProfiler.MDELog(conn, 108);
    conn.Open();
    DotNetCoreProfiler.MDEELog(conn, 108);
    var cmd = conn.CreateCommand();
    cmd.CommandText = "SELECT item FROM orders WHERE id = $id";
    cmd.Parameters.AddWithValue("$id", id);
    DotNetCoreProfiler.MDELog(cmd, 0);
    try
    {
        return (string)cmd.ExecuteScalar();
    }
    finally
    {
        DotNetCoreProfiler.MDEELog(cmd, 0);
    }
}
