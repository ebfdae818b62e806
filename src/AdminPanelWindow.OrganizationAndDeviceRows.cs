/*
 * Nested records that hold organization, device, account and IP-block rows for the admin panel,
 * with computed properties that turn raw values into display text.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;

namespace PomocZdalna.Nauczyciel;

internal sealed partial class AdminPanelWindow : Window
{
	private sealed partial record ActivityRow;

	private sealed record OrganizationRow(string Id, string Nazwa, string Prefix, int Nauczyciele, int Kody, bool Zablokowana, string Zespoly)
	{
		public string Status => Zablokowana ? "Wstrzymana" : "Aktywna";
		public string Lista => $"{Nazwa}  ({Prefix}-)";
		/// <summary>
		/// Returning Lista means any control that shows the row as text shows the name with its
		/// prefix.
		/// </summary>
		public override string ToString() => Lista;
	}

	private sealed record DeviceRow(string Login, string Nauczyciel, string Id, string Komputer, string State, string Status, int Limit, string Wniosek, string Ostatnio);
	private sealed record DeviceAccountRow(string Login, string Nauczyciel, int Limit, int LoginBlocked, int CodeBlocked)
	{
		/// <summary>
		/// Rounds seconds up to whole minutes, so 61 gives (61+59)/60 = 2 min; zero or less shows a
		/// dash.
		/// </summary>
		public string Logowanie => LoginBlocked > 0 ? $"{(LoginBlocked + 59) / 60} min" : "—";
		public string Kody => CodeBlocked > 0 ? $"{(CodeBlocked + 59) / 60} min" : "—";
	}
	private sealed record IpBlockRow(string Kind, string Adres, int Sekundy)
	{
		/// <summary>
		/// Any kind other than "code" or "login" falls to the last label.
		/// </summary>
		public string Typ => Kind switch { "code" => "Kody uczniów", "login" => "Logowanie", _ => "Sprawdzanie loginu" };
		/// <summary>
		/// Unlike the account row, zero seconds shows "0 min" rather than a dash.
		/// </summary>
		public string Pozostalo => $"{(Sekundy + 59) / 60} min";
	}
}
