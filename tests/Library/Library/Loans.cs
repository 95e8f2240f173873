/*
 * The endpoints lend and return books, and each new loan is saved through Entity Framework and
 * then pushed into a shared in-memory channel. A background service drains that channel and sets
 * the due date on the stored row. A loan's DueAt is therefore filled in after the lend request has
 * finished. Returning a book only stamps ReturnedAt.
 */
using System.Threading.Channels;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Library;

public class Author
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}

public class Book
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public Author? Author { get; set; }
}

public class Loan
{
    public int Id { get; set; }
    public Book? Book { get; set; }
    public string Borrower { get; set; } = "";
    public DateTime LentAt { get; set; }
    public DateTime? DueAt { get; set; }
    public DateTime? ReturnedAt { get; set; }
}

public class LibraryDb(DbContextOptions<LibraryDb> options) : DbContext(options)
{
    public DbSet<Book> Books => Set<Book>();
    public DbSet<Loan> Loans => Set<Loan>();
}

public record LendRequest(int BookId, string Borrower);

public class LoanQueue
{
    public Channel<Loan> Loans { get; } = Channel.CreateUnbounded<Loan>();
}

[ApiController]
[Route("loans")]
public class LoansController(LibraryDb db, LoanQueue queue) : ControllerBase
{
    /// <summary>Lends a book</summary>
    [HttpPost]
    public async Task<IActionResult> Lend(LendRequest request)
    {
        var book = await db.Books.FindAsync(request.BookId);
        if (book is null) return NotFound();
        var loan = new Loan { Book = book, Borrower = request.Borrower, LentAt = DateTime.UtcNow };
        db.Loans.Add(loan);
        // Saving before queueing gives the loan its database Id, which Reminders uses to look the
        // row up again.
        await db.SaveChangesAsync();
        await queue.Loans.Writer.WriteAsync(loan);
        // The response shows DueAt as unset, because Reminders sets it on a separately loaded
        // copy.
        return Ok(loan);
    }

    /// <summary>Takes a book back</summary>
    [HttpPost("{id}/return")]
    public async Task<IActionResult> TakeBack(int id)
    {
        var loan = await db.Loans.FindAsync(id);
        if (loan is null) return NotFound();
        loan.ReturnedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
        return NoContent();
    }
}

/// <summary>Sets when each new loan is due.</summary>
public class Reminders(LoanQueue queue, IServiceScopeFactory scopes) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await foreach (var lent in queue.Loans.Reader.ReadAllAsync(stoppingToken))
        {
            // A new scope for each loan gives a short-lived DbContext, since the hosted service
            // outlives every request.
            using var scope = scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<LibraryDb>();
            var loan = await db.Loans.FindAsync([lent.Id], stoppingToken);
            if (loan is null) continue;
            // A loan lent at day 0 becomes due at day 14. A loan that is no longer found is
            // skipped above.
            loan.DueAt = loan.LentAt.AddDays(14);
            await db.SaveChangesAsync(stoppingToken);
        }
    }
}
