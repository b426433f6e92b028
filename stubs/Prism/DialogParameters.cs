// Stands in for Prism's DialogParameters; a missing key or a value of another type gives default.
using System.Collections.Generic;

namespace Prism.Services.Dialogs;

public class DialogParameters : Dictionary<string, object?>, IDialogParameters
{
    public T GetValue<T>(string key) => TryGetValue(key, out var value) && value is T result ? result : default!;
}
