/*
 * Opens SettingsForm, edits two text boxes through reflection and invokes the private OK handler.
 * It checks that a rejected save keeps what was typed, leaves the passed configuration unchanged
 * and does not set DialogResult to OK.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Urit5160.Configuration;
using Xunit;

namespace Urit5160.Tests
{
    /// <summary>
    /// Окно настроек создаётся на дисплее (под Linux — xvfb-run); сообщение об ошибке закрывает таймер.
    /// </summary>
    public class SettingsFormTests
    {
        /// <summary>
        /// Reads a private field by name. If the field is renamed, GetField returns null and this
        /// line throws.
        /// </summary>
        private static TextBox Field(SettingsForm form, string name)
        {
            return (TextBox)typeof(SettingsForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        [Fact]
        public void Save_WithAnInvalidField_KeepsEveryEditAndTheConfiguration()
        {
            var config = new Urit5160AdapterConfiguration { AdapterHost = "gateway.local", AdapterPort = 2576, AdapterHttpPort = 8081, EquipmentId = "URIT-01" };
            using (var form = new SettingsForm(config))
            using (var closeMessage = new Timer { Interval = 200 })
            {
                Field(form, "txtAdapterHost").Text = "gateway2.local";
                Field(form, "txtEquipmentId").Text = "U1";
                // The error message box is modal and would block the handler. Every 200 ms the
                // timer closes every open form except the settings form, which lets BtnOK_Click
                // return.
                closeMessage.Tick += (s, e) => Application.OpenForms.Cast<Form>().Where(f => f != form).ToList().ForEach(f => f.Close());
                closeMessage.Start();

                typeof(SettingsForm).GetMethod("BtnOK_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });

                Assert.Equal("gateway2.local", Field(form, "txtAdapterHost").Text);
                Assert.Equal("U1", Field(form, "txtEquipmentId").Text);
                Assert.Equal("gateway.local", config.AdapterHost);
                Assert.NotEqual(DialogResult.OK, form.DialogResult);
            }
        }
    }
}
