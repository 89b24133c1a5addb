/*
 * Plain serializable records for saved department progress: a list of departments, each with a
 * key, a next index and per-case entries holding a completion flag and score counts.
 */
using System;
using System.Collections.Generic;

/// <summary>Snapshot of every department's progress, kept in Cloud Save as JSON.</summary>
[Serializable]
public class DepartmentProgressCloudData
{
    public List<DepartmentProgressEntry> departments = new List<DepartmentProgressEntry>();
}

[Serializable]
public class DepartmentProgressEntry
{
    public string departmentKey;
    public int nextIndex;
    public List<CaseProgressEntry> cases = new List<CaseProgressEntry>();
}

[Serializable]
public class CaseProgressEntry
{
    public int index;
    public bool done;
    public bool hasScore;
    public int correct;
    public int asked;
}
