/*
 * Pairs an integer Id with a Name; records with equal values compare equal.
 */
namespace CyviLia.App.Models;

public sealed record ScreenMenuOption(int Id, string Name);
