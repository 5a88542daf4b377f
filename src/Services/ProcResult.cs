namespace Obronix.Insider.Services;

/// <param name="Code">код завершения; -1 – не запустилась или не уложилась во время</param>
/// <param name="StdOut">стандартный вывод</param>
/// <param name="Text">вывод и вывод ошибок вместе – для сообщений</param>
public sealed record ProcResult(int Code, string StdOut, string Text);
