/*
 * Enumerations naming the value sets for queue stages, recovery outcomes, repair modes and
 * reported repair symptoms.
 */
namespace Fixer.Core {
    public enum QueueStage { Pending, Running, Diagnosed, Completed, Attention, Paused }
    public enum RecoveryState { Healthy, RecoveredReadable, Partial, NeedsReference, Failed, Unsupported, Cancelled }
    public enum RepairMode { Balanced, StructureOnly }
    public enum RepairSymptom { CannotOpen, MissingContent, AudioProblem }
}
