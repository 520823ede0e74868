/*
 * Base for each wizard page: it provides activation-driven On and Visited flags, navigation flags
 * that subclasses override, and a display name taken from the type.
 */
using System.Reactive.Disposables;
using ReactiveUI;

namespace Keysight.SmartInstaller.ViewModels;

public abstract class PageViewModelBase : ViewModelBase, IActivatableViewModel
{
    public ViewModelActivator Activator { get; }
    public virtual bool CanNavigateNext { get; protected set; }
    /// <summary>
    /// Pages must override this to allow moving back.
    /// </summary>
    public virtual bool CanNavigatePrevious => false;

    public virtual bool Display { get; protected set; } = true;

    private bool _before;

    public bool Before
    {
        get => _before;
        set => this.RaiseAndSetIfChanged(ref _before, value);
    }

    private bool _on = false;

    public bool On
    {
        get => _on;
        set => this.RaiseAndSetIfChanged(ref _on, value);
    }

    private bool _visited = false;

    public bool Visited
    {
        get => _visited;
        set => this.RaiseAndSetIfChanged(ref _visited, value);
    }

    /// <summary>
    /// Example: WelcomeViewModel yields Welcome.
    /// </summary>
    public virtual string PageName => GetType().Name.Replace("ViewModel", "");

    protected PageViewModelBase()
    {
        Activator = new ViewModelActivator();

        // Activation marks the page on and not yet visited; deactivation marks it visited.
        this.WhenActivated(disposables =>
        {   
            On = true;
            Visited = false;

            Disposable.Create(() =>
            {
                Visited = true;
            }).DisposeWith(disposables);
        });
        
    }

}
