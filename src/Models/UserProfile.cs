/*
 * Holds a user's profile and authentication state; every string defaults to empty rather than
 * null.
 */
namespace Launcher.Models;

public class UserProfile
{
    public bool IsAuthenticated { get; set; }
    public string UserID { get; set; } = string.Empty;
    public string Nickname { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string AvatarURL { get; set; } = string.Empty;
    public string AuthToken { get; set; } = string.Empty;
}
