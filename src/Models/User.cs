/*
 * Carries the name that WmtService.GetUser returns.
 */
namespace TalleDex.Models;

public class User
{
    public string Name { get; set; } = null!;
}
