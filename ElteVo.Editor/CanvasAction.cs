/*
 * Records an action label together with the WPF element that the action applies to.
 */
using System.Windows;
using System.Windows.Controls;

namespace ElteVo.Editor;

public class CanvasAction
{
    /// <summary>
    /// The only constructor overwrites this value, so the "Add" default never survives
    /// construction.
    /// </summary>
    public string ActionType { get; set; } = "Add";
    public UIElement Element { get; set; }

    public CanvasAction(string actionType, UIElement element)
    {
        ActionType = actionType;
        Element = element;
    }
}
