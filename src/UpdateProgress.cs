namespace WelveVel;

/// <summary>
/// One progress report of the launcher self-update: status line, detail text, fraction done
/// (0–1) and the bytes written of the total.
/// </summary>
public record UpdateProgress(
    string Status,
    string Detail,
    double Fraction,
    long Done,
    long Total);
