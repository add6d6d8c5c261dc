/*
 * Shows a QR code generated with ZXing from a given string, sized to the image control, with a
 * line naming the app to scan with. isOK becomes true only when the confirm button closes the
 * window.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using ZXing;
using ZXing.QrCode;

namespace SolvaRen.Win
{
    /// <summary>
    /// PayQCode.xaml 的交互逻辑
    /// </summary>
    public partial class PayQCode : Window
    {
        [System.Runtime.InteropServices.DllImport("gdi32")]
        private static extern int DeleteObject(IntPtr obj);
        public bool isOK = false;
        public PayQCode(string code,string type)
        {
            InitializeComponent();
            typeStr.Content = "请打开手机【" + type + "】进行扫码支付";
            // The control's Width and Height are parsed as integers, so they must be whole
            // numbers.
            qcode.Source = CreateQRCode(code, int.Parse(qcode.Width.ToString()), int.Parse(qcode.Height.ToString()));
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            isOK = true;
            Close();
        }

        private BitmapSource CreateQRCode(string content, int width, int height)
        {
            ZXing.Common.EncodingOptions options;       //编码选项
            ZXing.BarcodeWriter writer = null;          //编码后写入器
                                                        //QrCodeEncodingOptions继承自EncodingOptions：是指定特定于编码器的选项的抽象类
            options = new QrCodeEncodingOptions
            {
                DisableECI = true,
                CharacterSet = "UTF-8",//设置内容编码
                Width = width,
                Height = height,
            };
            writer = new BarcodeWriter();                   //ZXing.dll 类，用来创建条形码
            writer.Format = ZXing.BarcodeFormat.QR_CODE;    //指定为二维码  
            // The options set UTF-8 so non-ASCII content can be encoded, turn off the ECI marker,
            // and use the caller's width and height.
            writer.Options = options;
            // Write renders a System.Drawing.Bitmap, which WPF cannot show directly, hence the
            // HBITMAP conversion below.
            System.Drawing.Bitmap map = writer.Write(content);

            // GetHbitmap creates a GDI handle that WPF copies from; it is released with
            // DeleteObject right after, and the bitmap disposed, to avoid leaking GDI objects.
            IntPtr ptr = map.GetHbitmap();
            BitmapSource bitmapSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(ptr, IntPtr.Zero, Int32Rect.Empty,
            System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            DeleteObject(ptr);
            map.Dispose();
            return bitmapSource;
        }
    }
}
