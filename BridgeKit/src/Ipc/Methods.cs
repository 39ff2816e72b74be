namespace Bridge.Kit.Ipc;

/// <summary>The base of a program's Methods class: the method names it shares with its pages, as constants.</summary>
public abstract class Methods
{
}
