namespace NorviRix;

/// <summary>
/// The declaration order sets the underlying values 0, 1 and 2. Reordering changes any stored
/// number.
/// </summary>
public enum TaskFilter { Attention, Running, All }
