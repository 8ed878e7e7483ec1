namespace DaldaVik;

/// <summary>Whether the mouse wheel should change a Slider's value — only when the control is focused.</summary>
public static class SliderWheel
{
    /// <summary>
    /// Returning the focus flag unchanged means scrolling past an unfocused slider never changes
    /// its value.
    /// </summary>
    public static bool ShouldChangeValue(bool controlHasFocus) => controlHasFocus;
}
