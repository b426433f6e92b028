/*
 * Holds an enterprise name, an account and a password, which defaults to empty.
 */
namespace TalleDex.Models;

public class LoginSetting
{
    public string? EnterpriseName { get; set; }

    public string? Account { get; set; }

    public string Password { get; set; } = string.Empty;
}
