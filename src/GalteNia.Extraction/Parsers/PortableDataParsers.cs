/*
 * Declares immutable records that hold contact, text message, calendar and mail data, with
 * nullable fields for values that may be absent and read-only lists for phones, emails and
 * attachments.
 */
using System.Globalization; using System.Text;
namespace GalteNia.Extraction.Parsers;
public sealed record VCardContact(string? Name,IReadOnlyList<string> Phones,IReadOnlyList<string> Emails,string? Organization,string? Birthday,string? Note,string? Address);
/// <summary>
/// Box is the only non-nullable field; sender, recipient, body, timestamp and status may each be
/// null.
/// </summary>
public sealed record VMessage(string Box,string? From,string? To,string? Body,DateTimeOffset? When,string? Status);
public sealed record CalendarItem(string Kind,string? Summary,DateTimeOffset? Start,DateTimeOffset? End,bool AllDay,string? Location,string? Description);
public sealed record MailMessage(string? From,string? To,string? Subject,DateTimeOffset? Date,string? Body,IReadOnlyList<string> Attachments,string? Labels);
