// Stand-in for the phone's screen and touch: shows the shell's current page as text and takes typed input.
using System.Text;
using DorvaRa.Device;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;

var preferencesPath = Environment.GetEnvironmentVariable("DORVARA_PREFERENCES")
    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "dorvara-preferences.json");
var phone = await Phone.StartAsync(preferencesPath);
var targets = new List<(string Text, Action Tap)>();
var entries = new List<Entry>();
AlertArguments? pendingAlert = null;
phone.Alert = arguments =>
{
    pendingAlert = arguments;
    Console.WriteLine($"!! {arguments.Title}: {arguments.Message} [{arguments.Accept} / {arguments.Cancel}]");
    return arguments.Result.Task;
};

Console.WriteLine("Ввод: нажать ТЕКСТ [N] | ввести ПОДСКАЗКА = ТЕКСТ | перейти МАРШРУТ | выход; пустая строка показывает экран.");
await ShowAsync();
while (Console.ReadLine() is { } line && line.Trim() != "выход")
{
    await phone.RunAsync(() => Handle(line.Trim()));
    await ShowAsync();
}

async Task ShowAsync()
{
    await phone.WhenIdleAsync();
    await phone.RunAsync(() =>
    {
        Render();
        return Task.CompletedTask;
    });
}

async Task Handle(string line)
{
    if (pendingAlert is not null)
    {
        var alert = pendingAlert;
        pendingAlert = null;
        alert.SetResult(line.Equals(alert.Accept, StringComparison.OrdinalIgnoreCase));
    }
    else if (line.StartsWith("нажать "))
    {
        var text = line[7..].Trim();
        var number = 1;
        var space = text.LastIndexOf(' ');
        if (space > 0 && int.TryParse(text[(space + 1)..], out var parsed))
        {
            number = parsed;
            text = text[..space];
        }

        var found = targets.Where(target => target.Text == text).Skip(number - 1).FirstOrDefault();
        (found.Tap ?? (() => Console.WriteLine($"Нет «{text}» на экране.")))();
    }
    else if (line.StartsWith("ввести ") && line.IndexOf('=') is > 0 and var equals)
    {
        var placeholder = line[7..equals].Trim();
        var entry = entries.FirstOrDefault(entry => entry.Placeholder == placeholder);
        if (entry is null)
        {
            Console.WriteLine($"Нет поля «{placeholder}» на экране.");
            return;
        }

        // The whole value is set at once, so TextChanged fires once and Completed never fires,
        // unlike typing on a device, where the text changes key by key and the return key raises
        // Completed.
        entry.Text = line[(equals + 1)..].Trim();
    }
    else if (line.StartsWith("перейти "))
    {
        await phone.Shell.GoToAsync("//" + line[8..].Trim());
    }
}

void Render()
{
    phone.Show();
    targets.Clear();
    entries.Clear();
    var page = phone.Shell.CurrentPage;
    var screen = new StringBuilder($"==== {page?.Title} ====\n");
    if (page is not null)
    {
        Write(page, screen, 0, null);
    }

    Console.Write(screen.Append("====\n> "));
}

void Write(Element element, StringBuilder screen, int depth, Action? cardTap)
{
    if (element is VisualElement { IsVisible: false })
    {
        return;
    }

    var indent = new string(' ', depth * 2);
    switch (element)
    {
        case Label label when !string.IsNullOrWhiteSpace(label.Text):
            screen.AppendLine(indent + label.Text);
            if (cardTap is not null)
            {
                targets.Add((label.Text, cardTap));
            }

            return;
        case Entry entry:
            entries.Add(entry);
            var text = entry.IsPassword ? new string('•', entry.Text?.Length ?? 0) : entry.Text;
            screen.AppendLine($"{indent}[{entry.Placeholder}] {text}");
            return;
        case Button button:
            screen.AppendLine($"{indent}({button.Text}){(button.IsEnabled ? string.Empty : " неактивна")}");
            targets.Add((button.Text, () =>
            {
                if (button.IsEnabled)
                {
                    ((IButtonController)button).SendClicked();
                }
            }));
            return;
        case ItemsView list:
            foreach (var card in list.LogicalChildren)
            {
                var tap = (card as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
                screen.AppendLine(indent + "┌─ карточка");
                Write(card, screen, depth + 1, tap?.Command is not { } select ? null : () =>
                {
                    if (select.CanExecute(tap.CommandParameter))
                    {
                        select.Execute(tap.CommandParameter);
                    }
                });
            }

            return;
    }

    foreach (var child in ((Microsoft.Maui.IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
    {
        Write(child, screen, depth, cardTap);
    }
}
