/*
 * Dialog that shows one labelled text box per title, prefilled from values, with OK and Cancel
 * buttons that close it with the matching result. Callers read the edited text from textBoxes
 * after it closes.
 */
using SimpleFramework;
using SimpleFramework.Controls;
using SimpleFramework.Input;

namespace VRSolverDesktop;

internal class TextBoxWindow : SimpleWindow
{
    public SimpleTextBox[] textBoxes;

    public TextBoxWindow(string[] titles, string[] values, string header)
    {
        // values must have at least as many entries as titles.
        textBoxes = new SimpleTextBox[titles.Length];
        double top = 4d;
        double left = 2d;
        double boxhsp = 24;
        double labelhsp = 16;
        SimpleGroupBox g = new SimpleGroupBox()
        {
            Margin = new SimpleThickness(8d, 14d, 8d, 50d),
            Width = 300d,
            Height = 300d,
            Header = header
        };
        this.AddChild(g);
        for (int i = 0; i < titles.Length; i++)
        {
            SimpleLabel l = new SimpleLabel()
            {
                Text = titles[i],
                Margin = new SimpleThickness(left, top, 0d, 0d)
            };
            // Each label and box pair takes 40 units of height: 16 for the label, then 24 for the
            // box.
            top += labelhsp;
            textBoxes[i] = new SimpleTextBox()
            {
                Text = values[i],
                Margin = new SimpleThickness(left, top, 0d, 0d),
                Width = 250
            };
            g.AddChild(l);
            g.AddChild(textBoxes[i]);
            top += boxhsp;
        }
        // The height fits the stacked rows plus room for the buttons. For example, two titles end
        // at top 84, giving a height of 160.
        this.WindowSize = new SimpleFramework.SSize(300d, top + 76d);
        this.CenterOnMainWindow();
        // Both buttons sit at the bottom right. OK's right margin of 98 clears Cancel's width of
        // 80 plus its margin of 8, leaving a gap of 10.
        SimpleButton ok = new SimpleButton()
        {
            Width = 80d,
            Height = 24d,
            Label = "OK",
            HorizontalAlignment = SimpleHorizontalAlignment.Right,
            Margin = new SimpleThickness(0d, 0d, 98d, 14d),
            VerticalAlignment = SimpleVerticalAlignment.Bottom
        };
        ok.Click += (o, e) =>
            {
                Close(WindowResult.OK);
            };
        this.AddChild(ok);
        SimpleButton cancel = new SimpleButton()
        {
            Width = 80d,
            Height = 24d,
            Label = "Cancel",
            HorizontalAlignment = SimpleHorizontalAlignment.Right,
            Margin = new SimpleThickness(0d, 0d, 8d, 14d),
            VerticalAlignment = SimpleVerticalAlignment.Bottom
        };
        cancel.Click += (o, e) =>
        {
            Close(WindowResult.Cancel);
        };
        this.AddChild(cancel);
    }
}
