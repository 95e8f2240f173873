/*
 * Registers the loan database, the controllers, one shared loan queue and the due-date background
 * service, then starts the web app.
 */
using Library;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddDbContext<LibraryDb>();
builder.Services.AddControllers();
builder.Services.AddSingleton<LoanQueue>();
builder.Services.AddHostedService<Reminders>();

var app = builder.Build();
app.MapControllers();
app.Run();
