namespace GarmeVan.Application.Validation;

/// <summary>One broken field rule: the field key (as the sync server names it), its Turkish label and the message.</summary>
public sealed record FieldViolation(string Field, string Label, string Message);

/// <summary>Thrown when a record breaks a field rule; the message is the violation's Turkish text.</summary>
public sealed class RecordValidationException(FieldViolation violation) : Exception(violation.Message)
{
    public FieldViolation Violation { get; } = violation;
}
