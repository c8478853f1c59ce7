/*
 * Holds one login's host, username and password, each empty by default.
 */
namespace NorriVik.Core;

public class Account
{
	public string Host { get; set; } = "";


	public string Username { get; set; } = "";


	public string Password { get; set; } = "";

}
