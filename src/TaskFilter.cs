using System.Net.Http;
using System.Text.Json;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ListBox = System.Windows.Controls.ListBox;
using TextBox = System.Windows.Controls.TextBox;
using UniformGrid = NorviRix.UniformGridCompat;

namespace NorviRix;

/// <summary>
/// The declaration order sets the underlying values 0, 1 and 2. Reordering changes any stored
/// number.
/// </summary>
public enum TaskFilter { Attention, Running, All }
