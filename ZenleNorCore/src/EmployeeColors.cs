/*
 * Picks display colors for employees from a fixed 24-color palette. A requested color that is
 * taken is replaced by the unused palette entry closest in RGB space, and once the palette is
 * exhausted HSL colors are generated. All comparisons ignore case, and colors are parsed as
 * "#RRGGBB".
 */
namespace ZenleNor.Core;

public static class EmployeeColors
{
    public static readonly string[] Palette =
    [
        "#2A78D6","#EB6834","#1BAF7A","#EDA100","#E87BA4","#008300",
        "#6250D6","#E34948","#16598E","#AC4D16","#0E765A","#A27000",
        "#AC4674","#155D2D","#4734A1","#A42C3E","#4A94C9","#C47E32",
        "#49A48D","#B8981C","#CA6F98","#397E45","#7A68BF","#C35F5B"
    ];

    public static bool ResolveCollisions(PlannerData data)
    {
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool changed = false;
        foreach (var employee in data.Employees)
        {
            // Employees are visited in list order, so the first holder of a color keeps it and
            // each later duplicate is recolored away from every color in use.
            if (!used.Add(employee.Color))
            {
                employee.Color = NearestAvailable(employee.Color, used.Concat(data.Employees.Select(e => e.Color)));
                used.Add(employee.Color);
                changed = true;
            }
        }
        return changed;
    }

    public static string NearestAvailable(string requested, IEnumerable<string> existing)
    {
        var used = existing.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!used.Contains(requested)) return requested;
        // Fixed slices mean a string shorter than seven characters throws here.
        int r = Convert.ToInt32(requested[1..3], 16), g = Convert.ToInt32(requested[3..5], 16), b = Convert.ToInt32(requested[5..7], 16);
        // Distance is squared RGB difference: for taken #2A78D6 (42,120,214), #4A94C9 scores
        // 32²+28²+13²=1977 against 6545 for #16598E. OrderBy is stable, so ties keep palette
        // order.
        return Palette.Where(color => !used.Contains(color))
            .OrderBy(color => {
                int dr = Convert.ToInt32(color[1..3],16)-r, dg=Convert.ToInt32(color[3..5],16)-g, db=Convert.ToInt32(color[5..7],16)-b;
                return dr*dr + dg*dg + db*db;
            }).FirstOrDefault() ?? Next(used);
    }

    public static string Next(IEnumerable<string> existing)
    {
        var used = existing.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var color in Palette)
            if (!used.Contains(color))
                return color;

        // Up to 1000 generated colors are tried, each hue 137.508 degrees past the last, with
        // lightness cycling 0.37, 0.45, 0.53 and 0.61; i=0 gives #9B5022.
        for (int i = 0; i < 1000; i++)
        {
            double hue = (i * 137.508 + 23) % 360, saturation = .64, lightness = .37 + (i % 4) * .08;
            string candidate = FromHsl(hue, saturation, lightness);
            if (!used.Contains(candidate)) return candidate;
        }
        throw new InvalidOperationException("Не удалось подобрать свободный цвет сотрудника.");
    }


    private static string FromHsl(double hue, double saturation, double lightness)
    {
        // Standard HSL to RGB: c is chroma, x the middle component, and m lifts all three to the
        // target lightness; hue stays below 360, so the sector is 0 to 5.
        double c = (1 - Math.Abs(2 * lightness - 1)) * saturation;
        double x = c * (1 - Math.Abs((hue / 60) % 2 - 1));
        (double r, double g, double b) = ((int)(hue / 60)) switch
        { 0 => (c, x, 0.0), 1 => (x, c, 0.0), 2 => (0.0, c, x), 3 => (0.0, x, c), 4 => (x, 0.0, c), _ => (c, 0.0, x) };
        double m = lightness - c / 2;
        return $"#{(int)Math.Round((r + m) * 255):X2}{(int)Math.Round((g + m) * 255):X2}{(int)Math.Round((b + m) * 255):X2}";
    }
}
