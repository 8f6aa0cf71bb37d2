namespace Wot082.Launcher.Core;

/// <summary>Действие главной кнопки.</summary>
public enum MainAction { None, ChooseClient, Install, Update, Play, Cancel, Running }
