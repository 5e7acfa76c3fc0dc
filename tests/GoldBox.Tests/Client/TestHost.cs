using GoldBox.Client.Input;
using GoldBox.Client.Screens;

namespace GoldBox.Tests.Client;

/// <summary>The window's screen stack as the client tests drive it.</summary>
sealed class TestHost : IScreenHost
{
    public readonly Stack<IScreen> Screens = new();
    public bool Quitted { get; private set; }
    /// <summary>The bindings as last saved from <see cref="Input"/>.</summary>
    public string? SavedBindings;
    public ActionInput? Input;
    public IScreen Top => Screens.Peek();
    public void Push(IScreen screen) => Screens.Push(screen);
    public void Pop() => Screens.Pop();
    public void Replace(IScreen screen) { Screens.Clear(); Screens.Push(screen); }
    public void Quit() => Quitted = true;
    public void SaveBindings() => SavedBindings = Input?.Bindings.ToJson();
}
