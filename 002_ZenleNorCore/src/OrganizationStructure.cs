namespace ZenleNor.Core;

public static class OrganizationStructure
{
    public const string RootName = "Руководство службы качества";

    /// <summary>
    /// Data at version 3 or later is returned untouched.
    /// </summary>
    public static void Upgrade(PlannerData data)
    {
        if (data.Meta.Version >= 3) return;
        PlannerValidation.Validate(data); // Старый файл проверяется той же строгой проверкой до любой записи.
        // Validation must pass both before and after the version is raised; a failure stops the
        // upgrade.
        data.Meta.Version = PlannerData.CurrentVersion;
        PlannerValidation.Validate(data); // Повторная проверка после обновления версии
    }
}
