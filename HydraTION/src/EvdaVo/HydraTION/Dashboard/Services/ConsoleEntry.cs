namespace EvdaVo.HydraTION.Dashboard.Services;

// a single line in the dashboard's console buffer. `At` is when it was logged, `Key` is the
// message key, `Args` are the values substituted into it, and `Text` is the fully assembled
// line as it was displayed.
public sealed record ConsoleEntry( DateTimeOffset At, string Key, IReadOnlyDictionary<string, object> Args, string Text );
