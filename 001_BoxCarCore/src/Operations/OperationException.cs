namespace BoxCar.Core.Operations;

/// An operation the user asked for that can't go ahead, with a message fit to show them.
public sealed class OperationException(string message) : Exception(message);
