/*
 * Holds the display state of one entry (name, code, status, button text and colour, network icon,
 * latency and FPS text) for a bound view. Every property setter stores the value and raises
 * PropertyChanged under that property's name, even when the value is unchanged. Setting CzyAktywny
 * rewrites the status and button properties to an active or an idle set. When it is set to false,
 * it also resets the network and FPS fields.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PomocZdalna.Nauczyciel;

public class UczenModel : INotifyPropertyChanged
{
    private string _imie = "";
    private string _kod = "";
    private string _status = "Gotowy do połączenia";
    private string _tekstPrzycisku = "🖥️ Podgląd";
    private string _kolorPrzycisku = "#3E3E42"; // Kolor standardowy
    private string _ikonaSieci = "🌐 BDB";
    private string _jakoscSieci = "0 ms";
    private string _licznikFps = "0 FPS";
    private bool _czyAktywny;

    public string Imie
    {
        get => _imie;
        set { _imie = value; OnPropertyChanged(); }
    }

    public string Kod
    {
        get => _kod;
        set { _kod = value; OnPropertyChanged(); }
    }

    public string Status
    {
        get => _status;
        set { _status = value; OnPropertyChanged(); }
    }

    public string TekstPrzycisku
    {
        get => _tekstPrzycisku;
        set { _tekstPrzycisku = value; OnPropertyChanged(); }
    }

    public string KolorPrzycisku
    {
        get => _kolorPrzycisku;
        set { _kolorPrzycisku = value; OnPropertyChanged(); }
    }

    public string IkonaSieci
    {
        get => _ikonaSieci;
        set { _ikonaSieci = value; OnPropertyChanged(); }
    }

    public string JakoscSieci
    {
        get => _jakoscSieci;
        set { _jakoscSieci = value; OnPropertyChanged(); }
    }

    public string LicznikFps
    {
        get => _licznikFps;
        set { _licznikFps = value; OnPropertyChanged(); }
    }

    public bool CzyAktywny
    {
        get => _czyAktywny;
        set
        {
            _czyAktywny = value;
            if (value)
            {
                Status = "🔴 PODGLĄD WŁĄCZONY";
                TekstPrzycisku = "✕ Przerwij podgląd";
                KolorPrzycisku = "#C50F1F"; // Czerwony
            }
            else
            {
                // These values match the field initializers, so deactivating returns the entry to
                // the look it had when it was created.
                Status = "Gotowy do połączenia";
                TekstPrzycisku = "🖥️ Podgląd";
                KolorPrzycisku = "#3E3E42"; // Szary
                IkonaSieci = "🌐 BDB";
                JakoscSieci = "0 ms";
                LicznikFps = "0 FPS";
            }
            // This notification for CzyAktywny comes last, after each dependent setter above has
            // already raised its own notification.
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName supplies the calling property's name, so a call from the CzyAktywny setter
    /// reports "CzyAktywny".
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? nazwa = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nazwa));
}
