// Stand-in for the game's backend servers (service discovery, sign-in, tracking, error reports and
// the content server), which can't be had here. It runs on loopback and prints a line for each
// request it serves.
using System;
using Microsoft.AspNetCore.Hosting;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

public static class BackendServer
{
	// A url on a free loopback port.
	public static string LoopbackUrl()
	{
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return "http://127.0.0.1:" + port + "/";
	}

	// Serves until the returned object is disposed.
	public static IDisposable Start(string url, string dlcDir)
	{
		var builder = WebApplication.CreateSlimBuilder();
		builder.Logging.ClearProviders();
		builder.WebHost.UseUrls(url);
		var app = builder.Build();

		app.Use(async (context, next) =>
		{
			await next();
			Console.WriteLine("server: " + context.Request.Method + " " + context.Request.Path + context.Request.QueryString + (context.Request.Headers.Range.Count > 0 ? " " + context.Request.Headers.Range : "") + " -> " + context.Response.StatusCode);
		});

		app.MapGet("/config", () => Results.Json(new { Fed = new { Auth = url, Tracking = url, Error = url } }, new JsonSerializerOptions()));

		app.MapPost("/auth", async (HttpContext context) =>
		{
			var form = await context.Request.ReadFormAsync();
			foreach (var field in new[] { "client_id", "user_type", "user_name", "user_pass", "scope" })
			{
				if (string.IsNullOrEmpty(form[field]))
				{
					return Results.BadRequest(new { error = field + " missing" });
				}
			}
			Console.WriteLine("server: signed in " + form["user_type"] + " user " + form["user_name"] + " of " + form["client_id"] + " for " + form["scope"]);
			context.Response.Cookies.Append("token", Guid.NewGuid().ToString("N") + "." + form["user_name"]);
			return Results.Json(new { });
		});

		app.MapPost("/log", async (HttpContext context) =>
		{
			var form = await context.Request.ReadFormAsync();
			JsonArray logs;
			try
			{
				logs = JsonNode.Parse(form["logs"].ToString()) as JsonArray;
			}
			catch (JsonException)
			{
				logs = null;
			}
			if (logs == null)
			{
				return Results.BadRequest(new { error = "logs is no JSON array" });
			}
			foreach (var log in logs)
			{
				Console.WriteLine("server: tracked " + log.ToJsonString());
			}
			return Results.Json(new { });
		});

		app.MapPost("/fed_error", async (HttpContext context) =>
		{
			var form = await context.Request.ReadFormAsync();
			Console.WriteLine("server: error report " + string.Join(" ", form.Select(f => f.Key + "=" + f.Value)));
			return Results.Json(new { });
		});

		app.UseStaticFiles(new StaticFileOptions
		{
			FileProvider = new PhysicalFileProvider(System.IO.Path.GetFullPath(dlcDir)),
			RequestPath = "/dlc",
			ServeUnknownFileTypes = true
		});

		app.StartAsync().GetAwaiter().GetResult();
		return app;
	}
}
