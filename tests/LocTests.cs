/*
 * Checks that setting the static Loc.Current trims and normalises a language code, falls back to
 * en-GB for an unsupported one, and that T formats its arguments with the chosen culture.
 */
namespace WelveVel.Tests;

public class LocTests
{
    [Fact]
    public void Current_NormalisesCodeAndFallsBackToEnglish()
    {
        Loc.Current = " pt-br ";
        Assert.Equal("pt-BR", Loc.Current);
        Assert.Equal("Idioma", Loc.T("language"));

        Loc.Current = "de-DE";
        Assert.Equal("en-GB", Loc.Current);
        Assert.Equal("Language", Loc.T("language"));
    }

    [Fact]
    public void T_FormatsWithUiCultureAndShowsMissingKeyAsItself()
    {
        Loc.Current = "pt-BR";
        Assert.Equal("v1,5 na próxima abertura", Loc.T("next_open", 1.5));
        Assert.Equal("no_such_key", Loc.T("no_such_key"));
        // Loc.Current is static and shared across tests, so it is reset here so that other tests
        // do not inherit pt-BR.
        Loc.Current = Loc.Default;
    }
}
