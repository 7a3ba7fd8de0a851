/*
 * Merges an incoming planner data set into a copy of the current one and returns the merged copy,
 * the counts of added departments, employees and vacations, and every conflict found. Departments
 * are matched first, then employees, then department managers, then the dependent records:
 * vacations, sick leaves, work years, balance adjustments, leave allocations and audit entries.
 * Each dependent record is remapped through dictionaries that translate incoming ids to the ids
 * used in the merged data. When a matched record differs, a conflict is recorded and the optional
 * callback decides whether the incoming values win; with no callback the current values stay.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
namespace ZenleNor.Core;
public static class DataMerger
{
    public static MergeResult Merge(PlannerData current, PlannerData incoming, Func<MergeConflict, bool>? useIncoming = null)
    {
        PlannerValidation.Validate(current); PlannerValidation.Validate(incoming);
        // Working on a clone leaves `current` untouched. departmentMap and employeeMap are filled
        // before any record that refers to them is copied.
        var data=Clone(current);var conflicts=new List<MergeConflict>();var departmentMap=new Dictionary<Guid,Guid>();var employeeMap=new Dictionary<Guid,Guid>();int newDepartments=0;
        foreach(var source in incoming.Departments)AddDepartment(source);
        int newEmployees=0,newVacations=0;
        foreach(var source in incoming.Employees)
        {
            var departmentId=departmentMap[source.DepartmentId];
            // Employees are matched by id first, then by mapped department and case-insensitive
            // full name; e.g. incoming X matching current Y maps X to Y, so X's vacations are
            // later stored under Y.
            var target=data.Employees.FirstOrDefault(e=>e.Id==source.Id)??data.Employees.FirstOrDefault(e=>e.DepartmentId==departmentId&&string.Equals(e.FullName,source.FullName,StringComparison.OrdinalIgnoreCase));
            if(target==null)
            {
                var copy=Clone(source);copy.Id=source.Id;copy.DepartmentId=departmentId;
                // A new employee keeps its incoming id; if its color is already held by any
                // employee, including ones added earlier in this loop, the nearest free palette
                // color replaces it.
                copy.Color=data.Employees.Any(e=>e.Color.Equals(source.Color,StringComparison.OrdinalIgnoreCase))?EmployeeColors.NearestAvailable(source.Color,data.Employees.Select(e=>e.Color)):source.Color;
                data.Employees.Add(copy);employeeMap[source.Id]=copy.Id;newEmployees++;continue;
            }
            employeeMap[source.Id]=target.Id;
            // EmployeeDetails leaves out Id and DepartmentId, so the department is compared
            // separately against the mapped id.
            var left=EmployeeDetails(target);var right=EmployeeDetails(source);
            if(left!=right||target.DepartmentId!=departmentId)
            {
                var conflict=new MergeConflict($"employee:{source.Id}","Сотрудник",source.FullName,left+$" · подразделение {target.DepartmentId}",right+$" · подразделение {departmentId}");conflicts.Add(conflict);
                // Accepting the incoming side copies the color too, without checking it against
                // other employees.
                if(useIncoming?.Invoke(conflict)==true){target.FullName=source.FullName;target.DepartmentId=departmentId;target.Position=source.Position;target.HireDate=source.HireDate;target.Notes=source.Notes;target.MobilePhone=source.MobilePhone;target.InternalPhone=source.InternalPhone;target.Photo=source.Photo;target.AnnualLeaveDays=source.AnnualLeaveDays;target.AdditionalLeaveDays=source.AdditionalLeaveDays;target.ManagementRole=source.ManagementRole;target.Color=source.Color;}
            }
        }
        // Managers are resolved in a second pass because a manager may appear anywhere in the
        // employee list; an empty slot is filled without a conflict, a different manager raises
        // one, and an unmapped manager id is ignored.
        foreach(var source in incoming.Departments.Where(d=>d.ManagerId!=null))
        {
            var target=data.Departments.Single(d=>d.Id==departmentMap[source.Id]);
            if(employeeMap.TryGetValue(source.ManagerId!.Value,out var manager)&&target.ManagerId==null)
                target.ManagerId=manager;
            else if(employeeMap.TryGetValue(source.ManagerId!.Value,out manager)&&target.ManagerId!=manager)
            {
                var c=new MergeConflict($"manager:{source.Id}","Руководитель подразделения",target.Name,data.Employees.FirstOrDefault(e=>e.Id==target.ManagerId)?.FullName??"—",data.Employees.FirstOrDefault(e=>e.Id==manager)?.FullName??"—");
                conflicts.Add(c);if(useIncoming?.Invoke(c)==true)target.ManagerId=manager;
            }
        }
        var vacationMap=new Dictionary<Guid,Guid>();
        var yearMap=new Dictionary<Guid,Guid>();
        foreach(var source in incoming.Vacations)
        {
            // A vacation with the same mapped person and identical From and To counts as the same
            // vacation; its id is reused only when the incoming id is not already in the merged
            // data.
            var copy=Clone(source);copy.PersonId=employeeMap[source.PersonId];var existing=data.Vacations.FirstOrDefault(v=>v.PersonId==copy.PersonId&&v.From==copy.From&&v.To==copy.To);
            if(existing!=null&&!data.Vacations.Any(v=>v.Id==source.Id))copy.Id=existing.Id;
            // The count is taken before the upsert, so a vacation is new only if its final id was
            // absent; incoming V matched to existing W maps V to W and is not counted.
            vacationMap[source.Id]=copy.Id;if(!data.Vacations.Any(v=>v.Id==copy.Id))newVacations++;UpsertWithConflict(data.Vacations,copy,v=>v.Id,"Отпуск");
        }
        foreach(var source in incoming.SickLeaves)
        {
            // Actor replaces an author id with the merged employee id when that author was an
            // incoming employee, and keeps it otherwise.
            var copy=Clone(source);copy.PersonId=employeeMap[source.PersonId];copy.CreatedBy=Actor(copy.CreatedBy);copy.UpdatedBy=Actor(copy.UpdatedBy);UpsertWithConflict(data.SickLeaves,copy,s=>s.Id,"Больничный");
        }
        foreach(var source in incoming.WorkYears)
        {
            var copy=Clone(source);copy.PersonId=employeeMap[source.PersonId];
            // Work years match on an overlapping period for the same person, not on exact dates.
            var sameYear=data.WorkYears.FirstOrDefault(y=>y.PersonId==copy.PersonId&&y.From<=copy.To&&y.To>=copy.From);
            if(sameYear!=null&&!data.WorkYears.Any(y=>y.Id==copy.Id))copy.Id=sameYear.Id;
            yearMap[source.Id]=copy.Id;UpsertWithConflict(data.WorkYears,copy,y=>y.Id,"Рабочий год");
        }
        foreach(var source in incoming.BalanceAdjustments)
        {
            var copy=Clone(source);copy.PersonId=employeeMap[source.PersonId];copy.ActorId=Actor(copy.ActorId);
            if(copy.WorkYearId != null)
            {
                var sourceYear = copy.WorkYearId.Value;
                // yearMap holds only ids from incoming.WorkYears, so an adjustment pointing at any
                // other work year makes this lookup throw KeyNotFoundException.
                copy.WorkYearId = yearMap[sourceYear];
            }
            UpsertWithConflict(data.BalanceAdjustments,copy,a=>a.Id,"Корректировка");
        }
        foreach(var source in incoming.LeaveAllocations)
        {
            // Runs after the vacation and work-year loops so both maps are complete; either lookup
            // throws KeyNotFoundException for an id those loops did not see.
            var copy=Clone(source);copy.VacationId=vacationMap[source.VacationId];copy.WorkYearId=yearMap[source.WorkYearId];UpsertWithConflict(data.LeaveAllocations,copy,a=>a.Id,"Распределение");
        }
        foreach(var source in incoming.Audit)
        {
            // Audit entries whose person is not an incoming employee keep their original person
            // id.
            var copy=Clone(source);copy.ActorId=Actor(copy.ActorId);if(copy.PersonId is {} incomingPerson&&employeeMap.TryGetValue(incomingPerson,out var person))copy.PersonId=person;UpsertWithConflict(data.Audit,copy,a=>a.Id,"История");
        }
        // The result is validated again because remapping and accepted conflicts combine data from
        // both sides.
        PlannerValidation.Validate(data);
        return new(data,new MergeReport(newDepartments,newEmployees,newVacations,conflicts));
        void AddDepartment(Department source)
        {
            // The guard processes each department once even though parents are reached
            // recursively; a parent is always added before its child so the child's parent id can
            // be mapped.
            if(departmentMap.ContainsKey(source.Id))return;Guid? parent=null;
            if(source.ParentId is {} parentId){var parentSource=incoming.Departments.Single(d=>d.Id==parentId);AddDepartment(parentSource);parent=departmentMap[parentId];}
            // The name match is case-insensitive within the same mapped parent, but the check
            // below compares names exactly, so a case-only difference still produces a conflict.
            var target=data.Departments.FirstOrDefault(d=>d.Id==source.Id)??data.Departments.FirstOrDefault(d=>d.ParentId==parent&&string.Equals(d.Name,source.Name,StringComparison.OrdinalIgnoreCase));
            if(target==null){
                data.Departments.Add(new Department { Id = source.Id, Name = source.Name, Type = source.Type, ParentId = parent, Order = source.Order });
                departmentMap[source.Id] = data.Departments.Last().Id;newDepartments++;return;
            }
            departmentMap[source.Id]=target.Id;
            if(target.Type!=source.Type||target.Order!=source.Order||target.Name!=source.Name||target.ParentId!=parent)
            {
                var conflict=new MergeConflict($"department:{source.Id}","Подразделение",source.Name,$"{target.Name}, {target.Type}, порядок {target.Order}, родитель {target.ParentId}",$"{source.Name}, {source.Type}, порядок {source.Order}, родитель {parent}");conflicts.Add(conflict);
                if(useIncoming?.Invoke(conflict)==true){target.Name=source.Name;target.ParentId=parent;target.Type=source.Type;target.Order=source.Order;}
            }
        }
        Guid? Actor(Guid? id)=>id is {} value&&employeeMap.TryGetValue(value,out var actor)?actor:id;
        void UpsertWithConflict<T>(List<T> target,T source,Func<T,Guid> id,string kind)
        {
            // Records are matched by id only; absent ones are appended without a conflict.
            var index=target.FindIndex(x=>id(x)==id(source));if(index<0){target.Add(source);return;}
            // The whole remapped record is compared as JSON, so any field difference makes a
            // conflict, while identical records are skipped.
            var left=JsonSerializer.Serialize(target[index],Readable);var right=JsonSerializer.Serialize(source,Readable);if(left==right)return;
            var conflict=new MergeConflict($"{kind}:{id(source)}",kind,id(source).ToString(),left,right);conflicts.Add(conflict);if(useIncoming?.Invoke(conflict)==true)target[index]=source;
        }
    }
    static string EmployeeDetails(Employee employee)=>JsonSerializer.Serialize(new{ employee.FullName,employee.Position,employee.HireDate,employee.Notes,employee.Color,employee.ManagementRole,employee.AnnualLeaveDays,employee.AdditionalLeaveDays,employee.MobilePhone,employee.InternalPhone,employee.Photo },Readable);
    // Conflict texts are shown to people, so Cyrillic is written as is, not as \uXXXX.
    static readonly JsonSerializerOptions Readable=new(){Encoder=JavaScriptEncoder.Create(UnicodeRanges.All)};
    /// <summary>
    /// A deep copy by JSON round trip with default options, so the copy shares no object references
    /// with its source.
    /// </summary>
    internal static T Clone<T>(T value)=>JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;
}
