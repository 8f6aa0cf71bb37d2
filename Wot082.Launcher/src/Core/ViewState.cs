namespace Wot082.Launcher.Core;

/// <summary>Состояние главного представления лаунчера.</summary>
public sealed record ViewState
{
    /// <summary>Действие кнопки-иконки.</summary>
    public MainAction Action { get; init; }

    /// <summary>Доступна ли кнопка-иконка.</summary>
    public bool ActionEnabled { get; init; } = true;

    /// <summary>Крупная строка статуса.</summary>
    public string Status { get; init; } = "";

    /// <summary>Статус отрисовывается как ошибка (красный).</summary>
    public bool StatusIsError { get; init; }

    /// <summary>Процент выполнения: <c>null</c> — скрыть полосу, <c>double.NaN</c> — неопределённый индикатор.</summary>
    public double? Progress { get; init; }

    /// <summary>Подпись прогресса (шаг и процент).</summary>
    public string ProgressDetail { get; init; } = "";

    /// <summary>Подпись выбранного клиента (путь либо «не выбран»).</summary>
    public string Client { get; init; } = "не выбран";

    /// <summary>Текст мелкой строки установленного релиза.</summary>
    public string Installed { get; init; } = "—";

    /// <summary>Текст мелкой строки доступного релиза.</summary>
    public string Available { get; init; } = "—";

    /// <summary>Текст боковой колонки сервера.</summary>
    public string ServerLine { get; init; } = "—";

    /// <summary>Статус сервера распознан.</summary>
    public bool ServerOk { get; init; }

    /// <summary>Идёт опрос или установка.</summary>
    public bool Busy { get; init; }

    /// <summary>Разрешена кнопка «Играть с устаревшей версией».</summary>
    public bool CanPlayOutdated { get; init; }

    /// <summary>Выбран распознаваемый клиент.</summary>
    public bool HasClient { get; init; }
}
