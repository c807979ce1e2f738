// Stand-in for NextUI (NextUI.Blazor.Components): the looks the Sx components take.
namespace NextUI.Blazor.Components;

public enum ButtonAppearance { Neutral, Primary, Outline, Subtle, Transparent }

public enum ButtonShape { Rounded, Circle, Square }

public enum DrawerPlacement { Left, Right, Top, Bottom }
