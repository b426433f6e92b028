/*
 * Wraps the rule text that WmtService.GetRule reads.
 */
namespace TalleDex.Models;

public class RuleResponse
{
    public string Content { get; set; } = string.Empty;
}
