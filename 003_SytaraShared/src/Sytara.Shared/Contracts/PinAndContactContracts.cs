namespace Sytara.Shared.Contracts;

// Whether a pin is shown to everyone in the chat or only to the user who pinned it.
public enum PinScope { Everyone, Personal, Self = Personal, User = Personal }
