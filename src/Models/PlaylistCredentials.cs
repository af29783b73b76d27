/*
 * Immutable bundle of a server URL with a username and password.
 */
namespace Cyvofen.Windows.Models;

public sealed record PlaylistCredentials(string ServerUrl, string Username, string Password);
