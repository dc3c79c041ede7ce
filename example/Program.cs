/*
 * Registers the I18n services and middleware, checks the configuration before building, logs a
 * warning when the check fails, then maps the tools and runs.
 */
using RALVAVEX.I18n.Extensions;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddOHLI18nTools(builder.Configuration);
builder.Services.AddOHLI18nMiddleware();
var configurationValid = builder.Services.ValidateI18nConfiguration(builder.Configuration);

var app = builder.Build();

if (!configurationValid)
{
    app.Logger.LogWarning("I18n 配置验证未通过，请检查 ResourceDirectory、SupportedLanguages 与 AiConfig");
}

app.UseOHLI18nTools();

app.Run();
