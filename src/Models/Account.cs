/*
 * Plain data types for sign-in. A signed-in account derives two staff flags from its type codes. A
 * sign-in outcome is built only through three factory methods. A realm resolves its logo and
 * background names to images on each read, and a feature holds an icon, a title and body text.
 */
using System;
using System.Windows.Media;
using Torsario.Launcher.Infrastructure;

namespace Torsario.Launcher.Models;

public sealed class Account
{
    public long Id { get; init; }
    public string Username { get; init; } = "";
    public string Email { get; init; } = "";
    public int UserType { get; init; }
    /// <summary>
    /// The -1 default keeps IsHero2008Staff false when no Hero2008 type is given.
    /// </summary>
    public int Hero2008UserType { get; init; } = -1;

    /// <summary>
    /// Launcher staff means type exactly 5; a higher code does not count, unlike the Hero2008 check
    /// below.
    /// </summary>
    public bool IsLauncherStaff => UserType == 5;
    public bool IsHero2008Staff => Hero2008UserType >= 5;

    public DateTime CreatedAt { get; init; }
    public DateTime? LastLoginAt { get; init; }

    public string? GameLoginToken { get; set; }
}

public sealed class AuthResult
{
    public bool Success { get; private init; }
    /// <summary>
    /// Error stays null on success and Account stays null on failure, so callers test Success
    /// first.
    /// </summary>
    public string Error { get; private init; }
    public Account Account { get; private init; }
    public bool RequiresVerification { get; private init; }

    public static AuthResult Ok(Account account) => new() { Success = true, Account = account };
    public static AuthResult Fail(string error) => new() { Success = false, Error = error };

    // Sign-in did not complete because the account still needs verification.
    public static AuthResult Verify(string message) => new()
    {
        Success = false,
        RequiresVerification = true,
        Error = message
    };
}

// Pure data for one sign-in realm. Logo/Background are names resolved through Branding.
public sealed class AuthRealm
{
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public string Logo { get; init; }
    public string Background { get; init; }
    public string ApiBaseUrl { get; init; } = "";
    public string ApiHmacSecret { get; init; } = "";
    public bool HasSocial { get; init; } = true;

    /// <summary>
    /// Resolved through Branding on every read; nothing is cached here.
    /// </summary>
    public System.Windows.Media.ImageSource LogoImage => Branding.ByName(Logo);
    public System.Windows.Media.ImageSource BackgroundImage => Branding.BackgroundByName(Background);
}

public sealed class Feature
{
    public Feature(string icon, string title, string body) { Icon = icon; Title = title; Body = body; }
    public string Icon { get; }
    public string Title { get; }
    public string Body { get; }
}
