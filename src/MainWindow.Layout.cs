/*
 * Builds the main window's control tree in code. InitializeComponent creates every control, stores
 * it in a field and wires its handlers. It then composes the controls with three static helpers:
 * AddChildren stacks elements in a panel, LayoutColumns puts each element in its own auto-width
 * grid column, and Group wraps elements in a WrapPanel inside a GroupBox. The result is a
 * DockPanel with the toolbar at the top and a scrolling body, set as the window content.
 */
using System;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Net.Sockets;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Text.RegularExpressions;
using UsbConfig.WpfControls;
using System.Net.NetworkInformation;
using System.Security.Principal;

namespace UsbConfig {
    /// <summary>
    /// MainWindow 的界面布局
    /// </summary>
    public partial class MainWindow : Window {

        /// <summary>
        /// The _contentLoaded guard makes any later call return at once, so controls are built and
        /// handlers attached only on the first call. Every field below stays null until that first
        /// call has run.
        /// </summary>
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;

            Closing += Window_Closing;

            // 工具栏
            tbarMenu = new ToolBar();
            imgRead = new Image();
            btnRead = new Button { Content = AddChildren(new StackPanel(), imgRead, new TextBlock { Text = "Read" }) };
            btnRead.Click += btnRead_Click;
            imgSave = new Image();
            btnSave = new Button { Content = AddChildren(new StackPanel(), imgSave, new TextBlock { Text = "Save" }) };
            btnSave.Click += btnSave_Click;
            imgInitialize = new Image();
            btnInitialize = new Button { Content = AddChildren(new StackPanel(), imgInitialize, new TextBlock { Text = "Initialize" }) };
            btnInitialize.Click += btnInitialization_Click;
            imgDFU = new Image();
            btnDFU = new Button { Content = AddChildren(new StackPanel(), imgDFU, new TextBlock { Text = "Upgrade" }) };
            btnDFU.Click += btnDFU_Click;
            imgInfo = new Image();
            btnInfo = new Button { Content = AddChildren(new StackPanel(), imgInfo, new TextBlock { Text = "About" }) };
            btnInfo.Click += btnInfo_Click;
            imgExit = new Image();
            btnExit = new Button { Content = AddChildren(new StackPanel(), imgExit, new TextBlock { Text = "Exit" }) };
            btnExit.Click += btnExit_Click;
            tbarMenu.Items.Add(btnRead);
            tbarMenu.Items.Add(btnSave);
            tbarMenu.Items.Add(btnInitialize);
            tbarMenu.Items.Add(btnDFU);
            tbarMenu.Items.Add(btnInfo);
            tbarMenu.Items.Add(btnExit);

            // 设备信息
            txtID = new TextBox();
            imgCopyID = new Image { Source = new BitmapImage(new Uri("/Resources/Images/Copy.png", UriKind.Relative)), Width = 16, Height = 16 };
            imgCopyID.MouseLeftButtonDown += imgCopyID_MouseLeftButtonDown;
            txtDeviceDateTime = new TextBox();
            ccbAutoAdd = new CheckBox { Content = "Auto increase ID" };

            // APN
            cbbAPNType = new ComboBox();
            cbbAuthType = new ComboBox();
            txtAPN = new TextBox();
            txtAPNName = new TextBox();
            txtAPNPassword = new TextBox();
            ccbDNS = new CheckBox { Content = "DNS" };
            ccbDNS.Click += ccbDNS_Click;
            txtDNS1 = new TextBox();
            txtDNS2 = new TextBox();
            layoutAPN = LayoutColumns(new Grid(), cbbAPNType, cbbAuthType, txtAPN, txtAPNName, txtAPNPassword, ccbDNS, txtDNS1, txtDNS2);

            // WiFi
            txtWiFiName = new TextBox();
            txtWiFiPassword = new TextBox();
            layoutWiFi = LayoutColumns(new Grid(), txtWiFiName, txtWiFiPassword);

            // DHCP / 静态IP
            cbbDHCPIPType = new ComboBox();
            cbbDHCPIPType.SelectionChanged += cbbDHCPIPType_SelectionChanged;
            layoutDHCPIP = LayoutColumns(new Grid(), cbbDHCPIPType);
            txtStaticIP = new TextBox();
            txtStaticMask = new TextBox();
            txtStaticGatewayIP = new TextBox();
            txtStaticDNS1 = new TextBox();
            txtStaticDNS2 = new TextBox();
            layoutStaticIP = LayoutColumns(new Grid(), txtStaticIP, txtStaticMask, txtStaticGatewayIP, txtStaticDNS1, txtStaticDNS2);

            // 工作模式 / 记录间隔
            cbbWorkingMode = new ComboBox();
            cbbWorkingMode.SelectionChanged += cbbWorkingMode_SelectionChanged;
            txtRecordingInterval = new TextBox();
            cbbRecordingInterval = new ComboBox();
            cbbRecordingInterval.SelectionChanged += cbbRecordingInterval_SelectionChanged;
            labRecordingInterval = new Label();
            layoutWorkingMode = LayoutColumns(new Grid(), cbbWorkingMode);

            // 上报间隔
            cbbReportingInterval = new ComboBox();
            labReportingInterval = new Label();
            layoutReportingInterval = LayoutColumns(new Grid(), cbbReportingInterval, labReportingInterval);

            // 多包数量
            txtMultiplePackagesCount = new TextBox();
            labMultiplePackagesCount = new Label();
            layoutMultiplePackagesCount = LayoutColumns(new Grid(), txtMultiplePackagesCount, labMultiplePackagesCount);

            // 飞行模式
            ccbFlight = new CheckBox { Content = "Flight mode" };
            ccbFlight.Click += ccbFlight_Click;
            layoutFlight = LayoutColumns(new Grid(), ccbFlight);
            cbbInflight_y = new ComboBox();
            cbbInflight_mm = new ComboBox();
            cbbInflight_d = new ComboBox();
            cbbInflight_h = new ComboBox();
            cbbInflight_m = new ComboBox();
            layoutInflight = LayoutColumns(new Grid(), cbbInflight_y, cbbInflight_mm, cbbInflight_d, cbbInflight_h, cbbInflight_m);
            cbbOutflight_y = new ComboBox();
            cbbOutflight_mm = new ComboBox();
            cbbOutflight_d = new ComboBox();
            cbbOutflight_h = new ComboBox();
            cbbOutflight_m = new ComboBox();
            layoutOutflight = LayoutColumns(new Grid(), cbbOutflight_y, cbbOutflight_mm, cbbOutflight_d, cbbOutflight_h, cbbOutflight_m);

            // 关机方式
            rbtnButtonShutdown1 = new RadioButton { Content = "Button shutdown on" };
            rbtnButtonShutdown2 = new RadioButton { Content = "Button shutdown off" };
            layoutShutdown = LayoutColumns(new Grid(), rbtnButtonShutdown1, rbtnButtonShutdown2);

            gDeviceConfig = AddChildren(new StackPanel(),
                layoutAPN, layoutWiFi, layoutDHCPIP, layoutStaticIP, layoutWorkingMode,
                LayoutColumns(new Grid(), txtRecordingInterval, cbbRecordingInterval, labRecordingInterval),
                layoutReportingInterval, layoutMultiplePackagesCount, layoutFlight,
                layoutInflight, layoutOutflight, layoutShutdown);

            // 温度单位
            rbtnTemperatureUnit0 = new RadioButton { Content = "℃" };
            rbtnTemperatureUnit0.Checked += rbtnTemperatureUnit0_Checked;
            rbtnTemperatureUnit1 = new RadioButton { Content = "℉" };
            rbtnTemperatureUnit1.Checked += rbtnTemperatureUnit1_Checked;
            gbTemperatureUnit = Group(new GroupBox { Header = "Temperature unit" }, rbtnTemperatureUnit0, rbtnTemperatureUnit1);

            // 协议类型
            cbbProtocolType = new ComboBox();
            cbbProtocolType.SelectionChanged += cbbProtocolType_SelectionChanged;
            gbProtocolType = Group(new GroupBox { Header = "Protocol" }, cbbProtocolType);

            // TCP
            txtIP = new ComboBox { IsEditable = true };
            txtPort = new ComboBox { IsEditable = true };
            layoutProtocolType = LayoutColumns(new Grid(), txtIP, txtPort);
            gTcp = Group(new GroupBox { Header = "Server" }, layoutProtocolType);

            // HTTP
            txtHttpURL = new TextBox();
            txtHttpPort = new TextBox();
            gHttp = Group(new GroupBox { Header = "HTTP" }, txtHttpURL, txtHttpPort);

            // MQTT
            txtMqttIP = new TextBox();
            txtMqttPort = new TextBox();
            txtMqttPublishTopic = new TextBox();
            txtMqttSubscribeTopic = new TextBox();
            txtMqttUserName = new TextBox();
            txtMqttPassword = new TextBox();
            gMqtt = Group(new GroupBox { Header = "MQTT" }, txtMqttIP, txtMqttPort, txtMqttPublishTopic, txtMqttSubscribeTopic, txtMqttUserName, txtMqttPassword);

            // GPS
            labGPSOpen = new Label();
            ccbGPSOpenTime = new CheckBox { Content = "On" };
            ccbGPSOpenTime.Checked += ccbGPSOpenTime_Checked;
            ccbGPSOpenTime.Unchecked += ccbGPSOpenTime_Unchecked;
            txtGPSOpenTime = new TextBox();
            labGPSOpenTime = new Label();
            gbGps = Group(new GroupBox { Header = "GPS" }, labGPSOpen, ccbGPSOpenTime, txtGPSOpenTime, labGPSOpenTime);

            // 温湿度报警
            txtHT = new TextBox();
            labHT = new Label();
            txtLT = new TextBox();
            labLT = new Label();
            txtHH = new TextBox();
            txtLH = new TextBox();
            layoutRH = LayoutColumns(new Grid(), txtHH, txtLH);
            txtTempRhInterval = new TextBox();
            layoutTempRhInterval = LayoutColumns(new Grid(), txtTempRhInterval);
            ccbBuzzeringTime = new CheckBox { Content = "Buzzer" };
            layoutBuzzeringTime = LayoutColumns(new Grid(), ccbBuzzeringTime);
            gbTempRh = Group(new GroupBox(), txtHT, labHT, txtLT, labLT, layoutRH, layoutTempRhInterval, layoutBuzzeringTime);

            // 第二路温湿度报警
            txtHT1 = new TextBox();
            labHT1 = new Label();
            txtLT1 = new TextBox();
            labLT1 = new Label();
            txtHH1 = new TextBox();
            txtLH1 = new TextBox();
            layoutRH1 = LayoutColumns(new Grid(), txtHH1, txtLH1);
            txtTempRhInterval1 = new TextBox();
            layoutTempRhInterval1 = LayoutColumns(new Grid(), txtTempRhInterval1);
            gbTempRh1 = Group(new GroupBox(), txtHT1, labHT1, txtLT1, labLT1, layoutRH1, layoutTempRhInterval1);

            // 光照 / 振动 / CO2
            txtHighLight = new TextBox();
            txtlowLight = new TextBox();
            gbLight = Group(new GroupBox { Header = "Light alarm" }, txtHighLight, txtlowLight);
            txtHighVibration = new TextBox();
            gbVibration = Group(new GroupBox { Header = "Vibration alarm" }, txtHighVibration);
            txtHighCO2 = new TextBox();
            txtlowCO2 = new TextBox();
            gbCO2 = Group(new GroupBox { Header = "CO2 alarm" }, txtHighCO2, txtlowCO2);

            // 校准
            txtTempCalibration = new TextBox();
            labTempCalibration = new Label();
            txtRHCalibration = new TextBox();
            layoutRHCalibration = LayoutColumns(new Grid(), txtRHCalibration);
            gbTempCalibration = Group(new GroupBox(), txtTempCalibration, labTempCalibration, layoutRHCalibration);
            txtTempCalibration1 = new TextBox();
            labTempCalibration1 = new Label();
            txtRHCalibration1 = new TextBox();
            layoutRHCalibration1 = LayoutColumns(new Grid(), txtRHCalibration1);
            gbTempCalibration1 = Group(new GroupBox(), txtTempCalibration1, labTempCalibration1, layoutRHCalibration1);

            // 命令
            txtCMD = new TextBox();
            btnSendCMD = new Button { Content = "Send" };
            btnSendCMD.Click += btnSendCMD_Click;
            btnReadCMD = new Button { Content = "Read" };
            btnReadCMD.Click += btnReadCMD_Click;
            btnClearDataFlash = new Button { Content = "Clear data" };
            btnClearDataFlash.Click += btnClearDataFlash_Click;
            btnPDF = new Button { Content = "PDF" };
            btnPDF.Click += btnPDF_Click;
            labHardware = new TextBlock();
            btnConfigTemp = new Button { Content = "Save template" };
            btnConfigTemp.Click += btnConfigTemp_Click;

            // CCID / IMEI
            labCCIDTitle = new Label();
            labCCID = new Label();
            btnCopyCCID = new Button { Content = "Copy CCID" };
            btnCopyCCID.Click += btnCopyCCID_Click;
            layoutCCID = AddChildren(new StackPanel { Orientation = Orientation.Horizontal }, labCCIDTitle, labCCID, btnCopyCCID);
            labIMEITitle = new Label();
            labIMEI = new Label();
            btnCopyIMEI = new Button { Content = "Copy IMEI" };
            btnCopyIMEI.Click += btnCopyIMEI_Click;
            layoutIMEI = AddChildren(new StackPanel { Orientation = Orientation.Horizontal }, labIMEITitle, labIMEI, btnCopyIMEI);

            _loading = new LoadingControl();

            StackPanel body = AddChildren(new StackPanel(),
                AddChildren(new StackPanel { Orientation = Orientation.Horizontal }, txtID, imgCopyID, txtDeviceDateTime, ccbAutoAdd),
                gDeviceConfig, gbTemperatureUnit, gbProtocolType, gTcp, gHttp, gMqtt, gbGps,
                gbTempRh, gbTempRh1, gbLight, gbVibration, gbCO2, gbTempCalibration, gbTempCalibration1,
                AddChildren(new StackPanel { Orientation = Orientation.Horizontal }, txtCMD, btnSendCMD, btnReadCMD, btnClearDataFlash, btnPDF),
                AddChildren(new StackPanel { Orientation = Orientation.Horizontal }, labHardware, btnConfigTemp),
                layoutCCID, layoutIMEI);

            DockPanel dock = new DockPanel();
            DockPanel.SetDock(tbarMenu, Dock.Top);
            dock.Children.Add(tbarMenu);
            dock.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

            Grid root = new Grid();
            root.Children.Add(dock);
            root.Children.Add(_loading);
            Content = root;
        }

        // The controls that InitializeComponent creates.
        private bool _contentLoaded;
        internal ToolBar tbarMenu;
        internal Image imgRead, imgSave, imgInitialize, imgDFU, imgInfo, imgExit, imgCopyID;
        internal Button btnRead, btnSave, btnInitialize, btnDFU, btnInfo, btnExit, btnSendCMD,
            btnReadCMD, btnClearDataFlash, btnPDF, btnConfigTemp, btnCopyCCID, btnCopyIMEI;
        internal TextBox txtID, txtDeviceDateTime, txtAPN, txtAPNName, txtAPNPassword, txtDNS1,
            txtDNS2, txtWiFiName, txtWiFiPassword, txtStaticIP, txtStaticMask, txtStaticGatewayIP,
            txtStaticDNS1, txtStaticDNS2, txtRecordingInterval, txtMultiplePackagesCount, txtHttpURL,
            txtHttpPort, txtMqttIP, txtMqttPort, txtMqttPublishTopic, txtMqttSubscribeTopic,
            txtMqttUserName, txtMqttPassword, txtGPSOpenTime, txtHT, txtLT, txtHH, txtLH,
            txtTempRhInterval, txtHT1, txtLT1, txtHH1, txtLH1, txtTempRhInterval1, txtHighLight,
            txtlowLight, txtHighVibration, txtHighCO2, txtlowCO2, txtTempCalibration, txtRHCalibration,
            txtTempCalibration1, txtRHCalibration1, txtCMD;
        internal CheckBox ccbAutoAdd, ccbDNS, ccbFlight, ccbGPSOpenTime, ccbBuzzeringTime;
        internal ComboBox cbbAPNType, cbbAuthType, cbbDHCPIPType, cbbWorkingMode,
            cbbRecordingInterval, cbbReportingInterval, cbbInflight_y, cbbInflight_mm, cbbInflight_d,
            cbbInflight_h, cbbInflight_m, cbbOutflight_y, cbbOutflight_mm, cbbOutflight_d,
            cbbOutflight_h, cbbOutflight_m, cbbProtocolType, txtIP, txtPort;
        internal Grid layoutAPN, layoutWiFi, layoutDHCPIP, layoutStaticIP, layoutWorkingMode,
            layoutReportingInterval, layoutMultiplePackagesCount, layoutFlight, layoutInflight,
            layoutOutflight, layoutShutdown, layoutProtocolType, layoutRH, layoutTempRhInterval,
            layoutBuzzeringTime, layoutRH1, layoutTempRhInterval1, layoutRHCalibration,
            layoutRHCalibration1;
        internal Label labRecordingInterval, labReportingInterval, labMultiplePackagesCount,
            labGPSOpen, labGPSOpenTime, labHT, labLT, labHT1, labLT1, labTempCalibration,
            labTempCalibration1, labCCIDTitle, labCCID, labIMEITitle, labIMEI;
        internal RadioButton rbtnButtonShutdown1, rbtnButtonShutdown2, rbtnTemperatureUnit0,
            rbtnTemperatureUnit1;
        internal StackPanel gDeviceConfig, layoutCCID, layoutIMEI;
        internal GroupBox gbTemperatureUnit, gbProtocolType, gTcp, gHttp, gMqtt, gbGps, gbTempRh,
            gbTempRh1, gbLight, gbVibration, gbCO2, gbTempCalibration, gbTempCalibration1;
        internal TextBlock labHardware;
        /// <summary>
        /// _loading is added to the root Grid after the dock panel, so it shares the same cell and
        /// is drawn on top of the whole form.
        /// </summary>
        internal LoadingControl _loading;

        /// <summary>
        /// Returns the same panel, typed as T, so calls can be nested inline. Children are added in
        /// argument order, which sets their stacking or wrapping order.
        /// </summary>
        private static T AddChildren<T>(T panel, params UIElement[] children) where T : Panel {
            foreach (UIElement child in children) {
                panel.Children.Add(child);
            }
            return panel;
        }

        /// <summary>
        /// Element i goes into column i. For example, three children get columns 0, 1 and 2, and
        /// each column is sized by its content. With no children the grid is returned empty.
        /// </summary>
        private static Grid LayoutColumns(Grid grid, params UIElement[] children) {
            for (int i = 0; i < children.Length; i++) {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Grid.SetColumn(children[i], i);
                grid.Children.Add(children[i]);
            }
            return grid;
        }

        private static GroupBox Group(GroupBox box, params UIElement[] children) {
            // Content is replaced, not appended, so calling Group again on the same box discards
            // the earlier children.
            box.Content = AddChildren(new WrapPanel(), children);
            return box;
        }
    }
}
