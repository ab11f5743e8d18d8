/*
 * Request records for admin calls that create a user with a role, or switch a user active or
 * inactive.
 */
namespace Sytara.Shared.Contracts;

public sealed record CreateUserRequest(string Phone, string DisplayName, string Department, string JobTitle, UserRole Role);
public sealed record SetUserActiveRequest(string UserId, bool Active);
