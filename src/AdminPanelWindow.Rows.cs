/*
 * Nested immutable row records for the window, whose computed properties turn raw fields such as
 * flags, role codes and timestamps into Polish display text.
 */
using System;
using System.Text.Json;
using System.Windows;
using PomocZdalna.Protocol;

namespace PomocZdalna.Nauczyciel;

internal sealed partial class AdminPanelWindow : Window
{
    private sealed partial record AccountRow;

    private sealed record ManagerRow(
        string Id,
        string Login,
        string Nauczyciel,
        string Organizacja,
        string OrganizacjaId,
        string Przedrostek,
        string Zespol,
        int Nauczyciele,
        bool Zablokowany)
    {
        /// <summary>
        /// Derived from Zablokowany on each read, so the text cannot drift from the flag.
        /// </summary>
        public string Status => Zablokowany ? "Wstrzymany" : "Aktywny";
    }

    private sealed record OrganizationFilter(string Id, string Label)
    {
        /// <summary>
        /// Returning only Label lets a list that renders items by ToString show the label while Id
        /// stays on the item.
        /// </summary>
        public override string ToString() => Label;
    }

    private sealed record InvitationRow(
        string Id, string Organizacja, string Wygasa, string Status,
        string Kod, bool Zaszyfrowany, string RolaZaproszenia, string Opiekun)
    {
        /// <summary>
        /// Matching is exact and case-sensitive, so "Admin", null or any other value falls through
        /// to "Nieustalona".
        /// </summary>
        public string Typ => RolaZaproszenia switch
        {
            "manager" => "Metodyk",
            "admin" => "Administrator",
            "teacher" => "Nauczyciel",
            _ => "Nieustalona"
        };

        /// <summary>
        /// A blank code gets an explanation only while the invitation is "Aktywny", chosen by
        /// Zaszyfrowany; inactive blank codes show "—", and a non-blank code is shown unchanged.
        /// </summary>
        public string KodWidoczny => string.IsNullOrWhiteSpace(Kod)
            ? (Status == "Aktywny" ? (Zaszyfrowany ? "Błąd odczytu / brak klucza" : "Starszy kod — nieodczytywalny") : "—")
            : Kod;
    }

    private sealed partial record ActivityRow(
        DateTimeOffset At,
        string Konto,
        string Dotyczy,
        string Zdarzenie,
        string Organizacja,
        string ZrodloOrganizacji,
        string Metodyk,
        string AccountKey,
        string ManagerId,
        string AccountName,
        string Subject)
    {
        /// <summary>
        /// Converted to the machine's local offset first, then formatted day-first with seconds.
        /// </summary>
        public string Kiedy => At.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss");
        /// <summary>
        /// Only the exact source "current" appends " (obecnie)"; any other source shows the name
        /// alone.
        /// </summary>
        public string OrganizacjaWidoczna =>
            ZrodloOrganizacji == "current" ? Organizacja + " (obecnie)" : Organizacja;
    }
}
