/*
 * The data parts of the protocol's frames, one record per message shape.
 */
namespace Cablink.Shared;

/// <summary>
/// Online is a presence flag carried with each user, and the same record serves for AuthOk's Self
/// and Users and for UserListDto.
/// </summary>
public sealed record UserDto(long Id, string Username, string DisplayName, bool Online);

public sealed record UserListDto(List<UserDto> Users);

/// <summary>
/// One reply carries the server's name, id and retention period, the caller's own user, a token and
/// the starting lists of users, messages and tasks.
/// </summary>
public sealed record AuthOk(string ServerName, string ServerId, int RetentionDays, UserDto Self, string Token,
                            List<UserDto> Users, List<ChatMessageDto> Messages, List<TaskDto> Tasks);

public sealed record AuthError(string Reason);

public sealed record ErrorDto(string Message);

/// <summary>
/// Token, Username and Password are all nullable, so one request shape can carry either a token or
/// a username and password.
/// </summary>
public sealed record LoginRequest(int ProtocolVersion, string? Token, string? Username, string? Password);

public sealed record RegisterRequest(int ProtocolVersion, string? JoinCode, string? Username, string? DisplayName,
                                     string? Password);

public sealed record ChatSendDto(string? Text, long? To);

public sealed record ChatMessageDto(long Id, long From, long? To, string Text, DateTimeOffset SentAt);

public sealed record ChatPurgeDto(DateTimeOffset Before);

/// <summary>
/// Due is written as yyyy-MM-dd through the DateOnly converter, and DoneAt stays null until a value
/// is set.
/// </summary>
public sealed record TaskDto(long Id, string Title, string Notes, string Status, double Position, long? AssigneeId,
                             DateOnly? Due, long CreatedBy, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt,
                             DateTimeOffset? DoneAt);

/// <summary>
/// Every field is nullable; Envelope.Read only throws when the whole data part is missing, so
/// single null fields reach the receiving code.
/// </summary>
public sealed record TaskCreateDto(string? Title, string? Notes, string? Status, long? AssigneeId, DateOnly? Due);

public sealed record TaskUpdateDto(long Id, string? Title, string? Notes, long? AssigneeId, DateOnly? Due);

public sealed record TaskMoveDto(long Id, string Status, double Position);

public sealed record TaskIdDto(long Id);
