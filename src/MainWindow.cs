using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using System.Diagnostics;
using System;
using System.Text.Json;
using System.Net.Http;

namespace BelteZa
{
    public sealed partial class MainWindow : Window
    {
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2501")]
        [System.Diagnostics.DebuggerNonUserCode]
        private static class XamlBindingSetters
        {
            public static void Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(global::Microsoft.UI.Xaml.Controls.TextBlock obj, string value, string targetNullValue)
            {
                if (value == null && targetNullValue != null)
                {
                    value = targetNullValue;
                }
                obj.Text = value ?? global::System.String.Empty;
            }
            public static void Set_Microsoft_UI_Xaml_Controls_FontIcon_Glyph(global::Microsoft.UI.Xaml.Controls.FontIcon obj, string value, string targetNullValue)
            {
                if (value == null && targetNullValue != null)
                {
                    value = targetNullValue;
                }
                obj.Glyph = value ?? global::System.String.Empty;
            }
            public static void Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(global::Microsoft.UI.Xaml.DependencyObject obj, object value, string targetNullValue)
            {
                if (value == null && targetNullValue != null)
                {
                    value = global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(object), targetNullValue);
                }
                global::Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(obj, value);
            }
            public static void Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(global::Microsoft.UI.Xaml.DependencyObject obj, string value, string targetNullValue)
            {
                if (value == null && targetNullValue != null)
                {
                    value = targetNullValue;
                }
                global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(obj, value);
            }
            public static void Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(global::Microsoft.UI.Xaml.Controls.ContentControl obj, object value, string targetNullValue)
            {
                if (value == null && targetNullValue != null)
                {
                    value = global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(object), targetNullValue);
                }
                obj.Content = value;
            }
            public static void Set_Microsoft_UI_Xaml_UIElement_Visibility(global::Microsoft.UI.Xaml.UIElement obj, global::Microsoft.UI.Xaml.Visibility value)
            {
                obj.Visibility = value;
            }
            public static void Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(global::Microsoft.UI.Xaml.Controls.Control obj, bool value)
            {
                obj.IsEnabled = value;
            }
            public static void Set_Microsoft_UI_Xaml_Shapes_Shape_Fill(global::Microsoft.UI.Xaml.Shapes.Shape obj, global::Microsoft.UI.Xaml.Media.Brush value, string targetNullValue)
            {
                if (value == null && targetNullValue != null)
                {
                    value = (global::Microsoft.UI.Xaml.Media.Brush)global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::Microsoft.UI.Xaml.Media.Brush), targetNullValue);
                }
                obj.Fill = value;
            }
            public static void Set_Microsoft_UI_Xaml_Controls_Border_Background(global::Microsoft.UI.Xaml.Controls.Border obj, global::Microsoft.UI.Xaml.Media.Brush value, string targetNullValue)
            {
                if (value == null && targetNullValue != null)
                {
                    value = (global::Microsoft.UI.Xaml.Media.Brush)global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::Microsoft.UI.Xaml.Media.Brush), targetNullValue);
                }
                obj.Background = value;
            }
            public static void Set_Microsoft_UI_Xaml_Controls_TextBlock_Foreground(global::Microsoft.UI.Xaml.Controls.TextBlock obj, global::Microsoft.UI.Xaml.Media.Brush value, string targetNullValue)
            {
                if (value == null && targetNullValue != null)
                {
                    value = (global::Microsoft.UI.Xaml.Media.Brush)global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::Microsoft.UI.Xaml.Media.Brush), targetNullValue);
                }
                obj.Foreground = value;
            }
        }

        [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2501")]
        [System.Diagnostics.DebuggerNonUserCode]
        [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.IDataTemplateExtension")]
        [global::WinRT.WinRTExposedType(typeof(global::WinRT.WELVALIO_BridgeVtableClasses.BelteZa_MainWindow_MainWindow_obj21_BindingsWinRTTypeDetails))]
        private class MainWindow_obj21_Bindings :
            global::Microsoft.UI.Xaml.IDataTemplateExtension,
            global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent,
            global::Microsoft.UI.Xaml.Markup.IComponentConnector,
            BelteZa.MainWindow.IMainWindow_Bindings
        {
            private global::BelteZa.DbEventRow dataRoot;
            private bool initialized;
            private const int NOT_PHASED = (1 << 31);
            private const int DATA_CHANGED = (1 << 30);

            private bool removedDataContextHandler;
            private global::System.WeakReference obj21;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj22;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj23;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj24;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj25;

            public MainWindow_obj21_Bindings()
            {
            }

            public void Connect(int connectionId, object target)
            {
                switch (connectionId)
                {
                    case 21:
                    {
                        this.obj21 = new global::System.WeakReference(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target));
                    }
                    break;
                    case 22:
                    {
                        this.obj22 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 23:
                    {
                        this.obj23 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 24:
                    {
                        this.obj24 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 25:
                    {
                        this.obj25 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    default:
                    break;
                }
            }

            [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2501")]
            [System.Diagnostics.DebuggerNonUserCode]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {

                return null;
            }
            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if (SetDataRoot(args.NewValue))
                {
                    this.Update();
                }
            }

            public bool ProcessBinding(uint phase)
            {
                throw new global::System.NotSupportedException();
            }

            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                int nextPhase = -1;
                ProcessBindings(args.Item, args.ItemIndex, (int)args.Phase, out nextPhase);
                return nextPhase;
            }

            public void ResetTemplate()
            {
                this.Recycle();
            }

            public void ProcessBindings(object item, int itemIndex, int phase, out int nextPhase)
            {
                nextPhase = -1;
                if (phase == 0)
                {
                    nextPhase = -1;
                    SetDataRoot(item);
                    if (!removedDataContextHandler)
                    {
                        removedDataContextHandler = true;
                        if (obj21.Target is global::Microsoft.UI.Xaml.Controls.Grid element21)
                        {
                            element21.DataContextChanged -= DataContextChangedHandler;
                        }
                    }
                    initialized = true;
                }

                Update_(global::WinRT.CastExtensions.As<global::BelteZa.DbEventRow>(item), 1 << phase);
            }

            public void Recycle()
            {

            }

            // MainWindow_obj21_Bindings
            public void Initialize()
            {
                if (!initialized)
                {
                    Update();
                }
            }
            
            public void Update()
            {
                this.Update_(dataRoot, NOT_PHASED);
                initialized = true;
            }

            public void StopTracking()
            {
            }

            public void DisconnectUnloadedObject(int connectionId)
            {
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }

            public bool SetDataRoot(object newDataRoot)
            {
                if (newDataRoot != null)
                {
                    dataRoot = global::WinRT.CastExtensions.As<global::BelteZa.DbEventRow>(newDataRoot);
                    return true;
                }
                return false;
            }

            // Update_ for each bound element, called based on phase.
            private void Update_(global::BelteZa.DbEventRow obj, int phase)
            {
                if(obj != null)
                {
                    if ((phase & (NOT_PHASED | DATA_CHANGED | 0x1)) != 0)
                    {
                        this.Update_Mark(obj.Mark, phase);
                        this.Update_When(obj.When, phase);
                        this.Update_Query(obj.Query, phase);
                        this.Update_Text(obj.Text, phase);
                    }
                }
            }
            private void Update_Mark(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | 0x1)) != 0)
                {
                    global::BelteZa.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj22, obj, null);
                }
            }
            private void Update_When(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | 0x1)) != 0)
                {
                    global::BelteZa.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj23, obj, null);
                }
            }
            private void Update_Query(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | 0x1)) != 0)
                {
                    global::BelteZa.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj24, obj, null);
                }
            }
            private void Update_Text(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | 0x1)) != 0)
                {
                    global::BelteZa.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj25, obj, null);
                }
            }
        }
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2501")]
        [System.Diagnostics.DebuggerNonUserCode]
        [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.IDataTemplateExtension")]
        [global::WinRT.WinRTExposedType(typeof(global::WinRT.WELVALIO_BridgeVtableClasses.BelteZa_MainWindow_MainWindow_obj21_BindingsWinRTTypeDetails))]
        private class MainWindow_obj35_Bindings :
            global::Microsoft.UI.Xaml.IDataTemplateExtension,
            global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent,
            global::Microsoft.UI.Xaml.Markup.IComponentConnector,
            BelteZa.MainWindow.IMainWindow_Bindings
        {
            private global::BelteZa.LinkRow dataRoot;
            private bool initialized;
            private const int NOT_PHASED = (1 << 31);
            private const int DATA_CHANGED = (1 << 30);

            private bool removedDataContextHandler;
            private global::System.WeakReference obj35;
            private global::Microsoft.UI.Xaml.Controls.FontIcon obj36;
            private global::Microsoft.UI.Xaml.Controls.Button obj39;
            private global::Microsoft.UI.Xaml.Controls.Button obj41;
            private global::Microsoft.UI.Xaml.Controls.Button obj42;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj44;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj45;
            private global::Microsoft.UI.Xaml.Controls.Border obj46;

            public MainWindow_obj35_Bindings()
            {
            }

            public void Connect(int connectionId, object target)
            {
                switch (connectionId)
                {
                    case 35:
                    {
                        this.obj35 = new global::System.WeakReference(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target));
                    }
                    break;
                    case 36:
                    {
                        this.obj36 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon>(target);
                    }
                    break;
                    case 39:
                    {
                        this.obj39 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    }
                    break;
                    case 41:
                    {
                        this.obj41 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    }
                    break;
                    case 42:
                    {
                        this.obj42 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    }
                    break;
                    case 44:
                    {
                        this.obj44 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 45:
                    {
                        this.obj45 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 46:
                    {
                        this.obj46 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    }
                    break;
                    case 37:
                    case 38:
                    case 40:
                    case 43:
                    default:
                    break;
                }
            }

            [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2501")]
            [System.Diagnostics.DebuggerNonUserCode]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {

                return null;
            }
            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if (SetDataRoot(args.NewValue))
                {
                    this.Update();
                }
            }

            public bool ProcessBinding(uint phase)
            {
                throw new global::System.NotSupportedException();
            }

            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                int nextPhase = -1;
                ProcessBindings(args.Item, args.ItemIndex, (int)args.Phase, out nextPhase);
                return nextPhase;
            }

            public void ResetTemplate()
            {
                this.Recycle();
            }

            public void ProcessBindings(object item, int itemIndex, int phase, out int nextPhase)
            {
                nextPhase = -1;
                if (phase == 0)
                {
                    nextPhase = -1;
                    SetDataRoot(item);
                    if (!removedDataContextHandler)
                    {
                        removedDataContextHandler = true;
                        if (obj35.Target is global::Microsoft.UI.Xaml.Controls.Grid element35)
                        {
                            element35.DataContextChanged -= DataContextChangedHandler;
                        }
                    }
                    initialized = true;
                }

                Update_(global::WinRT.CastExtensions.As<global::BelteZa.LinkRow>(item), 1 << phase);
            }

            public void Recycle()
            {

            }

            // MainWindow_obj35_Bindings
            public void Initialize()
            {
                if (!initialized)
                {
                    Update();
                }
            }
            
            public void Update()
            {
                this.Update_(dataRoot, NOT_PHASED);
                initialized = true;
            }

            public void StopTracking()
            {
            }

            public void DisconnectUnloadedObject(int connectionId)
            {
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }

            public bool SetDataRoot(object newDataRoot)
            {
                if (newDataRoot != null)
                {
                    dataRoot = global::WinRT.CastExtensions.As<global::BelteZa.LinkRow>(newDataRoot);
                    return true;
                }
                return false;
            }

            // Update_ for each bound element, called based on phase.
            private void Update_(global::BelteZa.LinkRow obj, int phase)
            {
                if(obj != null)
                {
                    if ((phase & (NOT_PHASED | DATA_CHANGED | 0x1)) != 0)
                    {
                        this.Update_Glyph(obj.Glyph, phase);
                        this.Update_Kind(obj.Kind, phase);
                        this.Update_PauseText(obj.PauseText, phase);
                        this.Update_ActivityVisibility(obj.ActivityVisibility, phase);
                        this.Update_CanEdit(obj.CanEdit, phase);
                        this.Update_Url(obj.Url, phase);
                        this.Update_Detail(obj.Detail, phase);
                        this.Update_UnsafeVisibility(obj.UnsafeVisibility, phase);
                    }
                }
            }
            private void Update_Glyph(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | 0x1)) != 0)
                {
                    global::BelteZa.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_FontIcon_Glyph(this.obj36, obj, null);
                }
            }
            private void Update_Kind(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | 0x1)) != 0)
                {
                    global::BelteZa.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj36, obj, null);
                    global::BelteZa.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(this.obj36, obj, null);
                }
            }
            private void Update_PauseText(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | 0x1)) != 0)
                {
                    global::BelteZa.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj39, obj, null);
                }
            }
            private void Update_ActivityVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | 0x1)) != 0)
                {
                    global::BelteZa.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj41, obj);
                }
            }
            private void Update_CanEdit(bool obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | 0x1)) != 0)
                {
                    global::BelteZa.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(this.obj42, obj);
                }
            }
            private void Update_Url(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | 0x1)) != 0)
                {
                    global::BelteZa.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj44, obj, null);
                }
            }
            private void Update_Detail(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | 0x1)) != 0)
                {
                    global::BelteZa.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj45, obj, null);
                }
            }
            private void Update_UnsafeVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | 0x1)) != 0)
                {
                    global::BelteZa.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj46, obj);
                }
            }
        }
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2501")]
        [System.Diagnostics.DebuggerNonUserCode]
        [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.IDataTemplateExtension")]
        [global::WinRT.WinRTExposedType(typeof(global::WinRT.WELVALIO_BridgeVtableClasses.BelteZa_MainWindow_MainWindow_obj21_BindingsWinRTTypeDetails))]
        private class MainWindow_obj64_Bindings :
            global::Microsoft.UI.Xaml.IDataTemplateExtension,
            global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent,
            global::Microsoft.UI.Xaml.Markup.IComponentConnector,
            BelteZa.MainWindow.IMainWindow_Bindings
        {
            private global::BelteZa.ActivityRow dataRoot;
            private bool initialized;
            private const int NOT_PHASED = (1 << 31);
            private const int DATA_CHANGED = (1 << 30);

            private bool removedDataContextHandler;
            private global::System.WeakReference obj64;
            private global::Microsoft.UI.Xaml.Shapes.Ellipse obj65;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj66;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj67;

            public MainWindow_obj64_Bindings()
            {
            }

            public void Connect(int connectionId, object target)
            {
                switch (connectionId)
                {
                    case 64:
                    {
                        this.obj64 = new global::System.WeakReference(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target));
                    }
                    break;
                    case 65:
                    {
                        this.obj65 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Shapes.Ellipse>(target);
                    }
                    break;
                    case 66:
                    {
                        this.obj66 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 67:
                    {
                        this.obj67 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    default:
                    break;
                }
            }

            [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2501")]
            [System.Diagnostics.DebuggerNonUserCode]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {

                return null;
            }
            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if (SetDataRoot(args.NewValue))
                {
                    this.Update();
                }
            }

            public bool ProcessBinding(uint phase)
            {
                throw new global::System.NotSupportedException();
            }

            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                int nextPhase = -1;
                ProcessBindings(args.Item, args.ItemIndex, (int)args.Phase, out nextPhase);
                return nextPhase;
            }

            public void ResetTemplate()
            {
                this.Recycle();
            }

            public void ProcessBindings(object item, int itemIndex, int phase, out int nextPhase)
            {
                nextPhase = -1;
                if (phase == 0)
                {
                    nextPhase = -1;
                    SetDataRoot(item);
                    if (!removedDataContextHandler)
                    {
                        removedDataContextHandler = true;
                        if (obj64.Target is global::Microsoft.UI.Xaml.Controls.Grid element64)
                        {
                            element64.DataContextChanged -= DataContextChangedHandler;
                        }
                    }
                    initialized = true;
                }

                Update_(global::WinRT.CastExtensions.As<global::BelteZa.ActivityRow>(item), 1 << phase);
            }

            public void Recycle()
            {

            }

            // MainWindow_obj64_Bindings
            public void Initialize()
            {
                if (!initialized)
                {
                    Update();
                }
            }
            
            public void Update()
            {
                this.Update_(dataRoot, NOT_PHASED);
                initialized = true;
            }

            public void StopTracking()
            {
            }

            public void DisconnectUnloadedObject(int connectionId)
            {
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }

            public bool SetDataRoot(object newDataRoot)
            {
                if (newDataRoot != null)
                {
                    dataRoot = global::WinRT.CastExtensions.As<global::BelteZa.ActivityRow>(newDataRoot);
                    return true;
                }
                return false;
            }

            // Update_ for each bound element, called based on phase.
            private void Update_(global::BelteZa.ActivityRow obj, int phase)
            {
                if(obj != null)
                {
                    if ((phase & (NOT_PHASED | DATA_CHANGED | 0x1)) != 0)
                    {
                        this.Update_Dot(obj.Dot, phase);
                        this.Update_Text(obj.Text, phase);
                        this.Update_When(obj.When, phase);
                    }
                }
            }
            private void Update_Dot(global::Microsoft.UI.Xaml.Media.Brush obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | 0x1)) != 0)
                {
                    global::BelteZa.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Shapes_Shape_Fill(this.obj65, obj, null);
                }
            }
            private void Update_Text(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | 0x1)) != 0)
                {
                    global::BelteZa.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj66, obj, null);
                }
            }
            private void Update_When(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | 0x1)) != 0)
                {
                    global::BelteZa.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj67, obj, null);
                }
            }
        }
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2501")]
        [System.Diagnostics.DebuggerNonUserCode]
        [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.IDataTemplateExtension")]
        [global::WinRT.WinRTExposedType(typeof(global::WinRT.WELVALIO_BridgeVtableClasses.BelteZa_MainWindow_MainWindow_obj21_BindingsWinRTTypeDetails))]
        private partial class MainWindow_obj71_Bindings :
            global::Microsoft.UI.Xaml.IDataTemplateExtension,
            global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent,
            global::Microsoft.UI.Xaml.Markup.IComponentConnector,
            BelteZa.MainWindow.IMainWindow_Bindings
        {
            private global::BelteZa.DashLinkRow dataRoot;
            private bool initialized;
            private const int NOT_PHASED = (1 << 31);
            private const int DATA_CHANGED = (1 << 30);

            private bool removedDataContextHandler;
            private global::System.WeakReference obj71;
            private global::Microsoft.UI.Xaml.Controls.Border obj72;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj73;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj74;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj75;
            private global::Microsoft.UI.Xaml.Controls.FontIcon obj76;

            public MainWindow_obj71_Bindings()
            {
            }

            public void Connect(int connectionId, object target)
            {
                switch (connectionId)
                {
                    case 71:
                    {
                        this.obj71 = new global::System.WeakReference(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target));
                    }
                    break;
                    case 72:
                    {
                        this.obj72 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    }
                    break;
                    case 73:
                    {
                        this.obj73 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 74:
                    {
                        this.obj74 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 75:
                    {
                        this.obj75 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 76:
                    {
                        this.obj76 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon>(target);
                    }
                    break;
                    default:
                    break;
                }
            }

            [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2501")]
            [System.Diagnostics.DebuggerNonUserCode]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {

                return null;
            }
            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if (SetDataRoot(args.NewValue))
                {
                    this.Update();
                }
            }

            public bool ProcessBinding(uint phase)
            {
                throw new global::System.NotSupportedException();
            }

            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                int nextPhase = -1;
                ProcessBindings(args.Item, args.ItemIndex, (int)args.Phase, out nextPhase);
                return nextPhase;
            }

            public void ResetTemplate()
            {
                this.Recycle();
            }

            public void ProcessBindings(object item, int itemIndex, int phase, out int nextPhase)
            {
                nextPhase = -1;
                if (phase == 0)
                {
                    nextPhase = -1;
                    SetDataRoot(item);
                    if (!removedDataContextHandler)
                    {
                        removedDataContextHandler = true;
                        if (obj71.Target is global::Microsoft.UI.Xaml.Controls.Grid element71)
                        {
                            element71.DataContextChanged -= DataContextChangedHandler;
                        }
                    }
                    initialized = true;
                }

                Update_(global::WinRT.CastExtensions.As<global::BelteZa.DashLinkRow>(item), 1 << phase);
            }

            public void Recycle()
            {

            }

            // MainWindow_obj71_Bindings
            public void Initialize()
            {
                if (!initialized)
                {
                    Update();
                }
            }
            
            public void Update()
            {
                this.Update_(dataRoot, NOT_PHASED);
                initialized = true;
            }

            public void StopTracking()
            {
            }

            public void DisconnectUnloadedObject(int connectionId)
            {
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }

            public bool SetDataRoot(object newDataRoot)
            {
                if (newDataRoot != null)
                {
                    dataRoot = global::WinRT.CastExtensions.As<global::BelteZa.DashLinkRow>(newDataRoot);
                    return true;
                }
                return false;
            }

            // Update_ for each bound element, called based on phase.
            private void Update_(global::BelteZa.DashLinkRow obj, int phase)
            {
                if(obj != null)
                {
                    if ((phase & (NOT_PHASED | DATA_CHANGED | 0x1)) != 0)
                    {
                        this.Update_ChipBackground(obj.ChipBackground, phase);
                        this.Update_Status(obj.Status, phase);
                        this.Update_ChipForeground(obj.ChipForeground, phase);
                        this.Update_Url(obj.Url, phase);
                        this.Update_Detail(obj.Detail, phase);
                        this.Update_Glyph(obj.Glyph, phase);
                    }
                }
            }
            private void Update_ChipBackground(global::Microsoft.UI.Xaml.Media.Brush obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | 0x1)) != 0)
                {
                    global::BelteZa.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Border_Background(this.obj72, obj, null);
                }
            }
            private void Update_Status(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | 0x1)) != 0)
                {
                    global::BelteZa.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj73, obj, null);
                }
            }
            private void Update_ChipForeground(global::Microsoft.UI.Xaml.Media.Brush obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | 0x1)) != 0)
                {
                    global::BelteZa.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Foreground(this.obj73, obj, null);
                }
            }
            private void Update_Url(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | 0x1)) != 0)
                {
                    global::BelteZa.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj74, obj, null);
                }
            }
            private void Update_Detail(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | 0x1)) != 0)
                {
                    global::BelteZa.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj75, obj, null);
                }
            }
        }
    }
}
