/*
 * Holds the access and refresh token pair from login or refresh.
 */
namespace TalleDex.Models;

public class WmtLoginResponse
{
    public string AccessToken { get; set; } = null!;

    public string RefreshToken { get; set; } = null!;
}
