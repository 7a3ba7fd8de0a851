/*
 * Converts a planner file in an older JSON layout (versions 0 to 2) into the current PlannerData
 * model. ReadLegacy reparses the raw element as a mutable node tree and rewrites employees,
 * vacations and audit entries in place. Sick vacations and carried balances are moved into new
 * typed lists, which are serialized back into the tree. The finished tree is then deserialized
 * with the caller's options. Each unsupported value throws InvalidDataException rather than being
 * guessed.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZenleNor.Core;

internal static class DataMigration
{
    /// <summary>
    /// Checks run while the tree is mutated, so a throw leaves the node tree half-rewritten, but
    /// the caller's element is untouched because the tree is a separate parse of its raw text.
    /// </summary>
    public static PlannerData ReadLegacy(JsonElement root, JsonSerializerOptions options)
    {
        // Case-insensitive lookup lets the indexers below match the older file's property names
        // regardless of casing.
        var node = JsonNode.Parse(root.GetRawText(), new JsonNodeOptions { PropertyNameCaseInsensitive = true })!.AsObject();
        var version = node["meta"]!["version"]!.GetValue<int>();
        if (version < 0 || version > 2) throw new InvalidDataException("Неизвестная версия старого формата.");
        var audit = node["audit"]?.AsArray() ?? new JsonArray();
        // The audit array may still belong to this object, and reattaching a parented node throws,
        // so it is detached first. A missing array is attached fresh the same way.
        node["audit"] = null;
        node["audit"] = audit;
        var adjustments = new List<BalanceAdjustment>();
        foreach (var personNode in node["employees"]!.AsArray()!)
        {
            var person = personNode!.AsObject();
            var personId = person["id"]!.GetValue<Guid>();
            var oldRole = person["roleOverride"]?.GetValue<string>();
            // A null override is allowed and means the role is inferred from the position text.
            // Any other string outside the six listed names aborts the migration.
            if (oldRole is not null and not ("Employee" or "Hr" or "Director" or "DeputyDirector" or "DepartmentManager" or "BureauManager")) throw new InvalidDataException("Неизвестная роль в старом файле.");
            // Employee and Hr become a null management role, while the four management names pass
            // through unchanged, e.g. "Director" stays "Director".
            var hasAccessRole = oldRole is "Employee" or "Hr";
            var managementRole = hasAccessRole ? null : oldRole;
            if (oldRole is null) managementRole = InferLegacyManagementRole(person["position"]?.GetValue<string>() ?? "");
            person["managementRole"] = managementRole;
            person.Remove("roleOverride");
            var contacts = person["contacts"]!.AsObject();
            person["mobilePhone"] = contacts["phone"]!.GetValue<string>();
            person["internalPhone"] = "";
            person["photo"] = null;
            person.Remove("contacts");
            var balance = person["carriedLeaveDays"]?.GetValue<int>() ?? 0;
            if (balance < 0) throw new InvalidDataException("Отрицательный остаток в старом файле.");
            if (balance > 0)
            {
                // When the file has no updatedAt, the Unix epoch is used as the import time.
                var importedAt = node["meta"]!["updatedAt"]?.GetValue<DateTimeOffset>() ?? DateTimeOffset.UnixEpoch;
                // Only positive balances produce an adjustment, and each adjustment is paired with
                // an audit entry. Both IDs come from StableId, so migrating the same file twice
                // yields identical IDs.
                adjustments.Add(new BalanceAdjustment { Id = StableId("balance", personId), PersonId = personId, Days = balance, At = importedAt, Reason = "Начальный остаток из прежнего файла. Исходный рабочий год требует уточнения." });
                audit.Add(JsonSerializer.SerializeToNode(new AuditEntry { Id = StableId("balance-audit", personId), PersonId = personId, At = importedAt, Action = "Перенесён начальный остаток", Details = $"{balance} дн.; рабочий год не указан.", ActorName = "Система" }, options));
            }
            person.Remove("carriedLeaveDays");
        }
        var sickLeaves = new List<SickLeave>();
        var leaves = node["vacations"]!.AsArray();
        // The loop walks a copy because sick entries are removed from the live array inside it.
        foreach (var leaveNode in leaves!.ToArray())
        {
            var leave = leaveNode!.AsObject();
            var oldStatus = leave["status"]!.GetValue<string>();
            if (oldStatus is not ("Planned" or "Approved" or "Cancelled")) throw new InvalidDataException("Неизвестное состояние старого отпуска.");
            var oldType = leave["type"]!.GetValue<string>();
            if (oldType is not ("Annual" or "Additional" or "Unpaid" or "Study" or "Parental" or "Sick")) throw new InvalidDataException("Неизвестный тип старого отпуска.");
            // For example, year 2023 with from "2024-01-05" is rejected.
            if (leave["year"]!.GetValue<int>() != DateOnly.Parse(leave["from"]!.GetValue<string>()).Year) throw new InvalidDataException("Год старого отпуска не соответствует дате начала.");
            // Every status collapses to Planned. Cancelled is kept only as the archive flag, and
            // Approved is kept only as a note.
            leave["status"] = "Planned";
            leave["isArchived"] = oldStatus == "Cancelled";
            leave["note"] = oldStatus == "Approved" ? "Перенесено из прежней версии. Фактическое использование требует проверки." : "";
            leave.Remove("approvedBy");
            if (oldType == "Sick")
            {
                sickLeaves.Add(new SickLeave
                {
                    Id = leave["id"]!.GetValue<Guid>(),
                    PersonId = leave["personId"]!.GetValue<Guid>(),
                    From = DateOnly.Parse(leave["from"]!.GetValue<string>()),
                    To = DateOnly.Parse(leave["to"]!.GetValue<string>()),
                    IsArchived = oldStatus == "Cancelled",
                    Note = "Перенесено из прежнего формата.",
                    CreatedAt = node["meta"]!["updatedAt"]?.GetValue<DateTimeOffset>() ?? DateTimeOffset.UnixEpoch
                });
                leaves.Remove(leaveNode);
            }
        }
        foreach (var auditNode in audit)
        {
            var entry = auditNode!.AsObject();
            var action = entry["action"]!.GetValue<string>();
            // Entries whose action contains either of two substrings have their action and details
            // overwritten.
            if (action.Contains("утвержд", StringComparison.OrdinalIgnoreCase) || action.Contains("согласов", StringComparison.OrdinalIgnoreCase))
            {
                entry["action"] = "Импортирована историческая запись";
                entry["details"] = "Сведения исключённого процесса сохранены в исходной резервной копии.";
            }
        }
        node["sickLeaves"] = JsonSerializer.SerializeToNode(sickLeaves, options);
        node["workYears"] = new JsonArray();
        node["balanceAdjustments"] = JsonSerializer.SerializeToNode(adjustments, options);
        node["leaveAllocations"] = new JsonArray();
        node["meta"]!["version"] = PlannerData.CurrentVersion;
        var data = JsonSerializer.Deserialize<PlannerData>(node, options) ?? throw new InvalidDataException("Пустые данные миграции.");
        // After deserialization, blank actor names are filled from the employee whose Id equals
        // ActorId, or from the fixed system name.
        foreach (var entry in data.Audit.Where(a => string.IsNullOrEmpty(a.ActorName))) entry.ActorName = data.Employees.FirstOrDefault(p => p.Id == entry.ActorId)?.FullName ?? "Система";
        return data;
    }
    /// <summary>
    /// The ID is deterministic: it takes the first 16 bytes of a SHA-256 over a fixed prefix, the
    /// kind and the person Guid.
    /// </summary>
    private static Guid StableId(string kind, Guid person) => new(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes($"Dortanex-v3:{kind}:{person}"))[..16]);
    private static string? InferLegacyManagementRole(string position)
    {
        position = position.Trim().ToLowerInvariant();
        // The order of checks decides the result. Personnel keywords win first, and deputy checks
        // must precede the plain director check because a deputy title also contains the director
        // word.
        if (position.Contains("кадр") || position.Contains("персонал") || position.Contains("hr")) return null;
        if (position.Contains("заместител") || position.StartsWith("зам. директор") || position.StartsWith("замдиректор")) return nameof(EmployeeRole.DeputyDirector);
        if (position.Contains("директор")) return nameof(EmployeeRole.Director);
        if (position.Contains("начальник") || position.Contains("руководител") || position.Contains("заведующ"))
            return position.Contains("бюро") || position.Contains("групп") ? nameof(EmployeeRole.BureauManager) : nameof(EmployeeRole.DepartmentManager);
        return null;
    }
}
/// <summary>
/// Pairs the loaded data with the source it was recovered from.
/// </summary>
public sealed record LoadResult(PlannerData Data, RecoverySource Source);
/// <summary>
/// Derives from IOException, so existing IOException handlers also catch corruption.
/// </summary>
public sealed class DataCorruptionException(string message, Exception? inner = null) : IOException(message, inner);
