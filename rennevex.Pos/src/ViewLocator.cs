using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using rennevex.Pos.ViewModels;

namespace rennevex.Pos;

/// <summary>«ViewModels/XxxViewModel» → «Views/XxxView».</summary>
public sealed class ViewLocator : IDataTemplate
{
    public Control Build(object? data)
    {
        if (data is null) return new TextBlock { Text = "null" };

        // Maps the type name by replacing text: every "ViewModels" becomes "Views", then every
        // "ViewModel" becomes "View". So rennevex.Pos.ViewModels.PaymentViewModel resolves to
        // rennevex.Pos.Views.PaymentView.
        var name = data.GetType().FullName!
            .Replace("ViewModels", "Views")
            .Replace("ViewModel", "View");

        // Type.GetType with a name that is not assembly-qualified only searches the calling
        // assembly and the core library. A view that can't be found gets a placeholder text
        // instead of an exception.
        var type = Type.GetType(name);
        if (type is not null)
            return (Control)Activator.CreateInstance(type)!;

        return new TextBlock { Text = $"Не найдено: {name}" };
    }

    /// <summary>
    /// Only ViewModelBase instances pass through this locator.
    /// </summary>
    public bool Match(object? data) => data is ViewModelBase;
}
