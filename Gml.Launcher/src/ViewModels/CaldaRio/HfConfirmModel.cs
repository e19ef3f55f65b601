/*
 * An action behind a question: Ask shows it, Confirm runs the action and Cancel drops it.
 */
using System;
using System.Reactive;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace Gml.Launcher.ViewModels.CaldaRio;

public sealed partial class HfConfirmModel : ReactiveObject
{
    /// <summary>
    /// canAsk gates only AskCommand; Confirm and Cancel can run whether or not a question is open.
    /// </summary>
    public HfConfirmModel(Action confirm, IObservable<bool> canAsk)
    {
        AskCommand = ReactiveCommand.Create(() => { IsAsking = true; }, canAsk);
        ConfirmCommand = ReactiveCommand.Create(() =>
        {
            IsAsking = false;
            // IsAsking is cleared first, so the prompt closes even if confirm throws.
            confirm();
        });
        CancelCommand = ReactiveCommand.Create(() => { IsAsking = false; });
    }

    /// <summary>
    /// This is true from Ask until Confirm or Cancel, and only these commands change it.
    /// </summary>
    [Reactive] public partial bool IsAsking { get; private set; }

    public ReactiveCommand<Unit, Unit> AskCommand { get; }

    public ReactiveCommand<Unit, Unit> ConfirmCommand { get; }

    public ReactiveCommand<Unit, Unit> CancelCommand { get; }
}
