// Stand-in for the SDM process and variable contracts (not served here): the process system's
// current executions, its events and recipe model, and the variable snapshot.
namespace SDM.Process.Models
{
    public enum ProcessStatus
    {
        Running,
        Aborted,
    }

    /// <summary>A step parameter name; parameters order by it.</summary>
    public readonly record struct ParamKey(string Value) : IComparable<ParamKey>
    {
        public int CompareTo(ParamKey other) => string.CompareOrdinal(Value, other.Value);
    }

    public readonly record struct ParamValue(object? Value);

    public sealed class RecipeStep
    {
        public Dictionary<ParamKey, ParamValue> StepParams { get; } = new();
    }

    public sealed record ProcessStepInfo(int StepIndex, RecipeStep? RecipeStep);

    public sealed record ProcessResult(bool Success, string? ErrorMessage = null);
}

namespace SDM.Process.Events
{
    using SDM.Process.Models;

    public sealed record ProcessStatusChangedEvent(string ChamberKey, Guid ExecutionId, ProcessStatus Status);

    public sealed record ProcessStepStartedEvent(string ChamberKey, Guid ExecutionId, ProcessStepInfo Step);

    public sealed record ProcessCompletedEvent(string ChamberKey, Guid ExecutionId, ProcessResult Result);
}

namespace SDM.Process.Abstractions
{
    public sealed record ProcessExecutionInfo(Guid ExecutionId, string RecipeName, DateTime? StartTime);

    public interface IProcessSystem
    {
        ProcessExecutionInfo? GetExecution(string chamberKey);
    }
}

namespace SDM.Variable.Models
{
    public enum VarQuality
    {
        Good,
        Offline,
    }

    public readonly record struct VarSnapshot(object? Value, VarQuality Quality);
}

namespace SDM.Variable.Abstractions
{
    public interface IVariableService
    {
        SDM.Variable.Models.VarSnapshot? Get(string path);
    }
}
