using JalsaRio.Shared;

namespace JalsaRio.Student;

/// <summary>
/// A pairing invitation from a teacher.
/// </summary>
public sealed record PairRequestInfo(
    string PairId,
    string TeacherName,
    string Address,
    string TeacherKey,
    DateTime ExpiresAt);

/// <summary>
/// The result of a pairing attempt.
/// </summary>
public sealed record PairOutcome(PairStatus Status, int RemainingAttempts);
