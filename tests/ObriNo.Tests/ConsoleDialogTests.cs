/*
 * Drives the console dialogs with typed input and checks both the returned choice and the printed
 * text. Every test goes through Answer, which swaps the process-wide console reader and writer
 * around one dialog call.
 */
using System;
using System.IO;
using ObriNo;

namespace ObriNo.Tests;

public class ConsoleDialogTests
{
    /// <summary>
    /// Returns everything the dialog printed. Out is restored in finally with a fresh auto-flushing
    /// standard-output writer, so a dialog that throws still leaves later output visible.
    /// </summary>
    private static string Answer(string input, Action dialog)
    {
        var output = new StringWriter();
        Console.SetIn(new StringReader(input));
        Console.SetOut(output);
        try { dialog(); }
        finally { Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true }); }
        return output.ToString();
    }

    [Theory]
    [InlineData("2\n", false, false)]
    [InlineData("\n", true, false)]
    [InlineData("7\n1\n", true, true)]
    public void ShowYesNo_ReadsTheChoiceFromStandardInput(string input, bool expected, bool refusedFirst)
    {
        bool answer = false;
        string output = Answer(input, () => answer = PelberenUi.ShowYesNo("Flash", "Flash now?"));

        Assert.Equal(expected, answer);
        Assert.Equal(refusedFirst, output.Contains("Invalid choice"));
    }

    [Fact]
    public void ShowError_WithItsOneButton_TakesEnter()
    {
        string output = Answer("\n", () => PelberenUi.ShowError("Flash", "Board not found"));

        Assert.Contains("✖ Flash", output);
        Assert.DoesNotContain("Invalid choice", output);
    }

    [Fact]
    public void Grift_OnEnter_TakesMaybeLater()
    {
        // Enter is expected to pick the starred default, "[2] Maybe Later", and print no store
        // line.
        string output = Answer("\n", PelberenUi.Grift);

        Assert.Contains("*[2] Maybe Later", output);
        Assert.DoesNotContain("Visit Our Store", output);
    }
}
