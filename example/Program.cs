/*
 * The example CMS site: the CMS stand-in's registrations, the add-on with the settings of
 * appsettings.json (EPiServer:Cms:GarriVel, UseAsDefault), the switches a site needs for plain
 * http, the module hosting and /health.
 */
using EPiServer.DependencyInjection;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Http;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddCmsHost();
builder.Services.AddGarriVel(builder.Configuration.GetValue<bool>("UseAsDefault"));

// Local development over plain http: metadata without https and cookies not forced to Secure.
builder.Services.Configure<OpenIdConnectOptions>("oid", options =>
{
    options.RequireHttpsMetadata = false;
    options.CorrelationCookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
    options.CorrelationCookie.SameSite = SameSiteMode.Lax;
    options.NonceCookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
    options.NonceCookie.SameSite = SameSiteMode.Lax;
});

var app = builder.Build();

app.UseRouting();
app.UseAuthentication();
app.UseAuthorization();
app.UseCmsHost();
app.MapHealthChecks("/health");
app.MapGet("/", () => Results.Content("<!DOCTYPE html><html><body><h1>Example CMS site</h1><p><a href=\"/ui/GarriVel/UserSynchronization\">User synchronization</a></p></body></html>", "text/html"));

app.Run();
