/*
 * Builds the web app, registers infrastructure services, initialises the database, then serves
 * requests.
 */
using MeldaLix.Infrastructure;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddInfrastructureServices(builder.Configuration);

var app = builder.Build();

await app.Services.InitialiseDatabaseAsync();

app.Run();
