/*
 * Produces two self-contained Vietnamese HTML help pages from constant nav and body fragments: one
 * for the main screen and one for the MAP editor. Page wraps a nav fragment and a body fragment in
 * a shared document that carries the dark-theme stylesheet, a fixed back-to-top link and an Esc
 * key handler. Main and Map each pass Page their own title and fragments. Both properties are
 * expression-bodied, so every read concatenates a fresh string instead of reusing a cached one. No
 * state is shared beyond the constants, so the calls can be made in any order.
 */
namespace SeldaFen.App.Forms
{
    /// <summary>
    /// Built-in user manual (Vietnamese), rendered as HTML pages.
    /// Diagrams are drawn as inline SVG.
    /// </summary>
    public static class HelpContent
    {
        // -------- shared styling (dark theme) --------
        private const string Css = @"<meta http-equiv=""X-UA-Compatible"" content=""IE=edge"">
<meta charset=""utf-8"">
<style>
  * { box-sizing: border-box; }
  html, body { margin:0; padding:0; }
  body { background:#1e1e1e; color:#d4d4d4;
         font-family:'Segoe UI','Helvetica Neue',Arial,sans-serif; font-size:15px; line-height:1.65; }
  a { color:#4ea1ff; text-decoration:none; }
  a:hover { text-decoration:underline; }
  /* Sidebar menu cố định bên trái */
  #nav { position:fixed; top:0; left:0; bottom:0; width:248px; overflow-y:auto;
         background:#252526; border-right:1px solid #3f3f46; padding:18px 0 30px; }
  #nav .brand { padding:0 18px 12px; font-size:17px; font-weight:700; color:#fff; }
  #nav .brand small { display:block; font-size:12px; font-weight:400; color:#8a8a8a; margin-top:2px; }
  #nav .grp { padding:14px 18px 4px; font-size:11px; letter-spacing:.08em; text-transform:uppercase; color:#7a7a7a; }
  #nav a { display:block; padding:6px 18px; color:#cfcfcf; border-left:3px solid transparent; }
  #nav a:hover { background:#2d2d30; border-left-color:#4ea1ff; text-decoration:none; color:#fff; }
  /* Nội dung */
  #main { margin-left:248px; padding:26px 44px 80px; max-width:880px; }
  #main h1 { font-size:26px; color:#fff; margin:0 0 4px; }
  #main h1 + .sub { color:#9a9a9a; margin:0 0 22px; }
  h2 { font-size:21px; color:#4ea1ff; border-bottom:1px solid #3f3f46; padding-bottom:6px; margin:34px 0 12px; }
  h3 { font-size:16px; color:#e8e8e8; margin:18px 0 6px; }
  p { margin:8px 0; }
  ul, ol { margin:8px 0 12px; padding-left:22px; }
  li { margin:4px 0; }
  code, kbd { font-family:Consolas,'Courier New',monospace; }
  kbd { background:#3a3a3d; border:1px solid #555; border-bottom-width:2px; border-radius:4px;
        padding:1px 6px; font-size:13px; color:#fff; }
  .tip  { background:#22332b; border-left:3px solid #3fb27f; padding:10px 14px; margin:12px 0; border-radius:0 6px 6px 0; }
  .warn { background:#3a2e22; border-left:3px solid #d9a441; padding:10px 14px; margin:12px 0; border-radius:0 6px 6px 0; }
  .tip b, .warn b { color:#fff; }
  .pill { display:inline-block; background:#0e639c; color:#fff; border-radius:4px; padding:1px 8px; font-size:13px; }
  .ico  { display:inline-block; width:18px; height:18px; vertical-align:-4px; }
  table { border-collapse:collapse; margin:12px 0; width:100%; }
  th, td { border:1px solid #3f3f46; padding:7px 10px; text-align:left; vertical-align:top; }
  th { background:#2d2d30; color:#fff; }
  .fig { background:#202022; border:1px solid #3f3f46; border-radius:8px; padding:14px; margin:14px 0; text-align:center; }
  .fig figcaption { color:#9a9a9a; font-size:13px; margin-top:8px; }
  .top { position:fixed; right:18px; bottom:16px; background:#0e639c; color:#fff;
         border-radius:18px; padding:6px 14px; font-size:13px; box-shadow:0 2px 8px rgba(0,0,0,.5); }
</style>";

        /// <summary>
        /// Builds the page in a fixed order: doctype, then a head holding Css and the title, then
        /// navHtml inside the div with id nav and bodyHtml inside the div with id main, which the
        /// stylesheet places as a fixed 248px sidebar and an offset content column. The title and
        /// both fragments go in unescaped, so they are parsed as markup. The back-to-top link
        /// targets #top, which resolves only because each body starts with that anchor. The script
        /// treats keyCode 27 as Esc and falls back to window.event for the older event model. It
        /// ignores any error from the host call and returns false to cancel the key's default
        /// action.
        /// </summary>
        private static string Page(string title, string navHtml, string bodyHtml)
        {
            // navHtml = phần menu (mục lục) cố định bên trái; bodyHtml = nội dung.
            return "<!DOCTYPE html><html lang=\"vi\"><head>" + Css + "<title>" + title + "</title></head>"
                 + "<body><div id=\"nav\">" + navHtml + "</div>"
                 + "<div id=\"main\">" + bodyHtml + "</div>"
                 + "<a class=\"top\" href=\"#top\">&#8593; Lên đầu</a>"
                 // Esc -> window.external.EscClose() closes the help window.
                 + "<script>document.onkeydown=function(e){e=e||window.event;if(e.keyCode===27){try{window.external.EscClose();}catch(ex){}return false;}};</script>"
                 + "</body></html>";
        }

        // -------- MAIN SCREEN (Vietnamese) --------

        private const string MainNav = @"<div class=""brand"">Full X — LED Studio<small>Hướng dẫn màn hình chính</small></div>
<div class=""grp"">Bắt đầu</div>
<a href=""#tongquan"">Tổng quan</a>
<a href=""#giaodien"">Giao diện &amp; các panel</a>
<div class=""grp"">Dự án</div>
<a href=""#duan"">Tạo / Mở / Lưu dự án</a>
<a href=""#map"">Mở trình biên tập MAP</a>
<div class=""grp"">Dàn dựng hiệu ứng</div>
<a href=""#scene"">Hoạt cảnh (Scene)</a>
<a href=""#timeline"">Dòng thời gian (Timeline)</a>
<a href=""#ledpick"">Chọn LED cho một lớp</a>
<a href=""#library"">Thư viện (Library)</a>
<a href=""#effect"">Hiệu ứng (Effect)</a>
<a href=""#mask"">Mặt nạ (Mask)</a>
<a href=""#magicfx"">Magic FX</a>
<a href=""#properties"">Thuộc tính (Properties)</a>
<a href=""#viewport"">Khung xem (Viewport)</a>
<div class=""grp"">Xuất &amp; thiết bị</div>
<a href=""#export"">Xuất dữ liệu LED (.mqd)</a>
<a href=""#online"">Phát trực tiếp (Online)</a>
<a href=""#levels"">Độ sáng &amp; tốc độ mạch</a>
<a href=""#loadmqd"">Nạp .mqd xuống chip</a>
<a href=""#hwinfo"">Thông tin mạch &amp; firmware</a>
<div class=""grp"">Khác</div>
<a href=""#settings"">Cài đặt</a>
<a href=""#layout"">Đặt lại bố cục</a>
<a href=""#phimtat"">Phím tắt</a>";

        /// <summary>
        /// Body fragment for Main. It is a verbatim string, so every literal double quote in the
        /// markup is written doubled. It opens with the top anchor that Page's link jumps to. Each
        /// of its 21 h2 ids matches one href in MainNav, so renaming a heading id means updating
        /// the nav link and any in-body links, such as #map or #effect, along with it. Styled
        /// blocks depend on classes defined in Css: tip and warn boxes, pill badges, kbd keys,
        /// tables, and the fig wrapper around the inline SVG sketch, whose rectangles stand for the
        /// toolbar, Scene, Viewport, Timeline and Properties areas.
        /// </summary>
        private const string MainBody = @"<a id=""top""></a>
<h1>Hướng dẫn sử dụng — Màn hình chính</h1>
<p class=""sub"">Full X LED Studio: dàn dựng hiệu ứng LED, xuất dữ liệu và nạp xuống mạch điều khiển.</p>

<h2 id=""tongquan"">Tổng quan</h2>
<p>Full X là phần mềm dàn dựng hiệu ứng cho màn hình/đèn LED. Quy trình làm việc điển hình:</p>
<ol>
  <li><b>Vẽ sơ đồ LED</b> trong <a href=""#map"">trình biên tập MAP</a> (vị trí từng đèn + thứ tự dây tín hiệu theo cổng).</li>
  <li><b>Tạo hoạt cảnh</b>: thêm lớp ảnh/video/chữ/hình + <a href=""#effect"">hiệu ứng</a> và làm chuyển động bằng <a href=""#timeline"">keyframe</a>.</li>
  <li><b>Xem trước</b> trong <a href=""#viewport"">khung xem</a> hoặc <a href=""#online"">phát trực tiếp</a> ra mạch thật.</li>
  <li><b>Xuất</b> ra file <code>.mqd</code> (cho thẻ nhớ) hoặc <a href=""#loadmqd"">nạp thẳng xuống chip nhớ</a> để mạch chạy độc lập.</li>
</ol>
<div class=""tip""><b>Mẹo:</b> Nút <span class=""pill"">?</span> ở <b>góc phải</b> thanh công cụ (cạnh nút Cài đặt), hoặc phím <kbd>F1</kbd>, mở lại trang hướng dẫn này bất cứ lúc nào. Nhấn <kbd>Esc</kbd> để đóng.</div>

<h2 id=""giaodien"">Giao diện &amp; các panel</h2>
<p>Cửa sổ chính theo phong cách Visual Studio: một <b>thanh công cụ trên cùng</b> và các <b>panel kéo-thả được</b> (dock) quanh khung xem trung tâm. Mỗi panel có thể kéo ra, ghim, xếp tab hoặc ẩn/hiện.</p>
<ul>
  <li><b>Viewport</b> — khung xem hiệu ứng theo thời gian thực (giữa).</li>
  <li><b>Scene</b> — danh sách hoạt cảnh trong dự án.</li>
  <li><b>Library</b> — thư viện hiệu ứng/mẫu kéo vào timeline.</li>
  <li><b>Properties</b> — thuộc tính của lớp/hiệu ứng đang chọn.</li>
  <li><b>Timeline</b> — dòng thời gian, các lớp và keyframe.</li>
  <li><b>Effect / Mask / Magic FX</b> — bảng tạo &amp; tinh chỉnh hiệu ứng, mặt nạ và sinh biến thể.</li>
</ul>
<div class=""fig"">
  <svg width=""520"" height=""150"" viewBox=""0 0 520 150"" xmlns=""http://www.w3.org/2000/svg"">
    <rect x=""2"" y=""2"" width=""516"" height=""20"" fill=""#333"" stroke=""#555""/>
    <text x=""10"" y=""16"" fill=""#ddd"" font-size=""11"" font-family=""Segoe UI"">Thanh công cụ (New / Open / Save / MAP / Xuất / Online / ? / Info …)</text>
    <rect x=""2"" y=""26"" width=""120"" height=""120"" fill=""#252526"" stroke=""#555""/>
    <text x=""12"" y=""44"" fill=""#9cf"" font-size=""11"" font-family=""Segoe UI"">Scene</text>
    <rect x=""126"" y=""26"" width=""270"" height=""92"" fill=""#1b1b1b"" stroke=""#555""/>
    <text x=""220"" y=""74"" fill=""#9cf"" font-size=""12"" font-family=""Segoe UI"">Viewport</text>
    <rect x=""126"" y=""122"" width=""270"" height=""24"" fill=""#252526"" stroke=""#555""/>
    <text x=""220"" y=""138"" fill=""#9cf"" font-size=""11"" font-family=""Segoe UI"">Timeline</text>
    <rect x=""400"" y=""26"" width=""118"" height=""120"" fill=""#252526"" stroke=""#555""/>
    <text x=""412"" y=""44"" fill=""#9cf"" font-size=""11"" font-family=""Segoe UI"">Properties</text>
  </svg>
  <figcaption>Bố cục mặc định: thanh công cụ trên, các panel dock quanh Viewport.</figcaption>
</div>

<h2 id=""duan"">Tạo / Mở / Lưu dự án</h2>
<p>Các nút đầu thanh công cụ:</p>
<table>
  <tr><th>Nút</th><th>Chức năng</th><th>Phím tắt</th></tr>
  <tr><td>New</td><td>Tạo dự án mới (xóa phiên hiện tại).</td><td><kbd>Ctrl</kbd>+<kbd>N</kbd></td></tr>
  <tr><td>Open</td><td>Mở dự án đã lưu.</td><td><kbd>Ctrl</kbd>+<kbd>O</kbd></td></tr>
  <tr><td>Save</td><td>Lưu dự án.</td><td><kbd>Ctrl</kbd>+<kbd>S</kbd></td></tr>
  <tr><td>Save As</td><td>Lưu thành file mới.</td><td><kbd>Ctrl</kbd>+<kbd>Shift</kbd>+<kbd>S</kbd></td></tr>
</table>
<div class=""tip""><b>Tự lưu phiên:</b> Phần mềm tự khôi phục phiên làm việc gần nhất khi mở lại, kể cả khi bạn chưa lưu thành file.</div>

<h2 id=""map"">Mở trình biên tập MAP</h2>
<p>Nút <b>MAP</b> mở cửa sổ vẽ sơ đồ đèn LED — nơi đặt vị trí từng đèn và nối dây tín hiệu theo cổng. Sơ đồ này quyết định mỗi điểm ảnh trong hiệu ứng sẽ chiếu ra đèn nào. Xem chi tiết trong <i>Hướng dẫn — Trình biên tập MAP</i> (nút <span class=""pill"">?</span> bên trong cửa sổ MAP).</p>

<h2 id=""scene"">Hoạt cảnh (Scene)</h2>
<p>Một <b>hoạt cảnh</b> là một đoạn hiệu ứng gắn với một sơ đồ MAP. Panel Scene quản lý danh sách hoạt cảnh của dự án — bạn có thể tạo nhiều hoạt cảnh và xuất chúng thành một playlist phát nối tiếp.</p>
<ul>
  <li>Thêm / xóa / đổi tên hoạt cảnh.</li>
  <li>Gán file MAP cho hoạt cảnh (hoạt cảnh chưa gán MAP sẽ không được xuất).</li>
  <li>Sắp xếp thứ tự phát.</li>
</ul>

<h2 id=""timeline"">Dòng thời gian (Timeline)</h2>
<p>Timeline hiển thị các <b>lớp</b> (layer) theo thời gian và các <b>keyframe</b> (điểm chốt chuyển động). Đây là nơi dựng chuyển động.</p>
<ul>
  <li><b>Playhead</b>: kéo để tua tới khung hình bất kỳ; <kbd>Space</kbd> phát/dừng.</li>
  <li><b>Lớp</b>: mỗi ảnh/video/chữ/hình/hiệu ứng là một lớp; kéo để đổi thời điểm và độ dài.</li>
  <li><b>Keyframe</b>: bật đồng hồ cho một thuộc tính (vị trí, scale, xoay, độ mờ…) rồi thay đổi giá trị ở các thời điểm khác nhau — phần mềm tự nội suy mượt giữa chúng.</li>
  <li><b>Chọn LED cho lớp</b>: <b>nháy đúp tiêu đề lớp</b> để chọn riêng những LED mà hiệu ứng của lớp đó được phép chạy lên (mặc định: tất cả LED). Xem <a href=""#ledpick"">Chọn LED cho một lớp</a>.</li>
</ul>

<h2 id=""ledpick"">Chọn LED cho một lớp</h2>
<p>Mỗi lớp có thể chỉ chạy hiệu ứng trên <b>một phần</b> số LED của MAP. Mặc định lớp nào cũng chọn <b>tất cả</b> LED.</p>
<ol>
  <li><b>Nháy đúp tiêu đề lớp</b> trên Timeline (hoặc bấm <b>Chọn LED…</b> trong Properties của lớp) để vào chế độ chọn.</li>
  <li>Timeline <b>dừng và bị khoá</b>, khung GL <b>ngừng chạy hiệu ứng</b> và hiển thị LED bằng hai màu: <b>xanh cyan</b> = LED được chọn, <b>tối</b> = LED không được chọn.</li>
  <li><b>Kéo khung</b> để chọn mọi LED trong khung; <kbd>Shift</kbd> + kéo khung để <b>bỏ chọn</b> vùng đó.</li>
  <li><b>Nháy</b> vào một LED để chọn nó; <kbd>Shift</kbd> + nháy để bỏ chọn nó.</li>
  <li><kbd>Ctrl</kbd>+<kbd>A</kbd> chọn hết LED, <kbd>Ctrl</kbd>+<kbd>Shift</kbd>+<kbd>A</kbd> bỏ chọn hết.</li>
  <li>Nháy đúp lại tiêu đề lớp, hoặc bấm <kbd>Esc</kbd>, để <b>xong</b> — tập LED được ghi vào lớp và hiệu ứng chạy lại.</li>
</ol>
<div class=""tip""><b>Ý nghĩa:</b> hiệu ứng của một lớp chỉ tác dụng lên các LED đã chọn cho lớp đó — cả khi xem trước, khi phát Online lẫn khi xuất dữ liệu xuống mạch.</div>
<div class=""tip""><b>Mẹo:</b> Tốc độ/độ trễ khung hình khi xuất khớp với tốc độ xem trước (~24 fps) — những gì bạn thấy trong Viewport chính là thứ mạch sẽ phát.</div>

<h2 id=""library"">Thư viện (Library)</h2>
<p>Kho hiệu ứng/mẫu dựng sẵn. Tìm theo tên hoặc duyệt theo nhóm rồi <b>kéo-thả</b> vào Timeline để dùng. Có thể đánh dấu yêu thích để truy cập nhanh.</p>

<h2 id=""effect"">Hiệu ứng (Effect)</h2>
<p>Bảng tạo và xếp chồng hiệu ứng cho lớp đang chọn. Hiệu ứng chia theo nhóm: chỉnh màu, làm mờ, biến dạng, cách điệu, và các hiệu ứng sinh-LED (quét, chạy, lửa, lấp lánh, mưa sao, ma trận…). Mỗi hiệu ứng có tham số riêng và đều làm keyframe được.</p>
<ol>
  <li>Chọn một lớp trong Timeline.</li>
  <li>Trong panel Effect, thêm hiệu ứng từ danh mục.</li>
  <li>Tinh chỉnh tham số trong <a href=""#properties"">Properties</a>; bật keyframe nếu muốn tham số thay đổi theo thời gian.</li>
</ol>

<h2 id=""mask"">Mặt nạ (Mask)</h2>
<p>Giới hạn vùng hiển thị của một lớp bằng đường bao (bezier), hoặc dùng lớp trên làm <b>track matte</b> (alpha/luma). Hỗ trợ nhiều mặt nạ kết hợp (cộng/trừ/giao), làm mềm mép (feather), nới/co và đảo mặt nạ.</p>

<h2 id=""magicfx"">Magic FX</h2>
<p>Công cụ sinh hiệu ứng nâng cao: tự tạo keyframe từ bộ sinh thủ tục (dao động, lắc, tuần tự, so le), tạo preset và sinh ra <b>N biến thể ngẫu nhiên</b> trong một không gian tham số để bạn chọn nhanh phương án ưng ý.</p>

<h2 id=""properties"">Thuộc tính (Properties)</h2>
<p>Hiển thị mọi thuộc tính có thể chỉnh của đối tượng đang chọn (lớp, hiệu ứng, mặt nạ, hình). Hỗ trợ chọn nhiều đối tượng (giá trị khác nhau hiện ""mixed""), tìm kiếm thuộc tính và nút keyframe ngay cạnh từng thuộc tính.</p>

<h2 id=""viewport"">Khung xem (Viewport)</h2>
<p>Xem trước hiệu ứng theo thời gian thực (tăng tốc GPU). Đồng bộ với playhead của Timeline.</p>
<ul>
  <li><b>Lăn chuột</b>: phóng to/thu nhỏ; <b>giữ chuột giữa</b> hoặc <b>Space + kéo</b>: di chuyển khung nhìn.</li>
  <li><kbd>F4</kbd>: vừa khít toàn bộ (mọi LED + lớp).</li>
  <li><kbd>F6</kbd>: phóng lớp đang chọn bao trùm mọi LED.</li>
  <li><kbd>Space</kbd>: phát/dừng.</li>
  <li>Có lưới, vùng an toàn, lưới pixel, hình ô bàn cờ alpha; chuyển nửa/đủ độ phân giải để xem mượt.</li>
</ul>

<h2 id=""export"">Xuất dữ liệu LED (.mqd)</h2>
<p>Nút <b>Xuất LED</b> (hoặc <kbd>Ctrl</kbd>+<kbd>E</kbd>) mở hộp thoại xuất. Nó biến các hoạt cảnh thành luồng khung hình nhị phân:</p>
<ul>
  <li><b>Xuất ra file</b> <code>.mqd</code>: chép vào thẻ nhớ (FAT32, thư mục gốc) để mạch dùng thẻ tự phát.</li>
  <li><b>Nạp xuống chip</b> (qua USB): với mạch có chip nhớ W25, ghi thẳng playlist vào chip để mạch chạy độc lập, không cần máy tính. Nút ""Nạp xuống chip"" chỉ hiện khi có mạch cắm USB.</li>
  <li>Tùy chọn thứ tự màu (per-port / đồng nhất) cho khớp loại LED.</li>
</ul>
<div class=""warn""><b>Lưu ý:</b> Mạch <b>dùng thẻ nhớ</b> (ví dụ Magic 4P) thì <b>không</b> nạp dữ liệu qua USB được — hãy <b>Xuất ra file .mqd</b> rồi chép vào thẻ. Phần mềm tự nhận biết và báo nếu bạn bấm nạp nhầm.</div>

<h2 id=""online"">Phát trực tiếp (Online)</h2>
<p>Nút <b>Online</b> (hiện khi phát hiện mạch trên USB) phát hoạt cảnh hiện tại <b>theo thời gian thực</b> ra mạch: phần mềm dựng từng khung và truyền qua USB để xem ngay trên đèn thật. Bấm lần nữa để dừng.</p>
<ul>
  <li>Trước khi phát, phần mềm kiểm tra sơ đồ có hợp lệ với mạch không (số cổng ≤ số cổng mạch, số LED/cổng trong giới hạn).</li>
  <li>Dừng Online trước khi nạp file/nạp chip (Online đang chiếm đường USB).</li>
</ul>

<h2 id=""levels"">Độ sáng &amp; tốc độ của mạch</h2>
<p>Khi cắm mạch có firmware hỗ trợ, thanh công cụ hiện thêm 2 thanh trượt <b>Độ sáng</b> và <b>Tốc độ</b> để chỉnh thẳng mạch qua USB, không cần vặn biến trở trên mạch.</p>
<ul>
  <li><b>Độ sáng</b> (1–100%): áp cho cả chương trình lưu trên mạch (thẻ nhớ / chip nhớ) lẫn khi phát Online.</li>
  <li><b>Tốc độ</b> (−50…+50): <b>0</b> = đúng tốc độ trong file, âm = chậm hơn, dương = nhanh hơn; bấm chuột phải để về 0. Chỉ áp cho chương trình lưu trên mạch — khi Online, tốc độ chạy theo phần mềm.</li>
  <li>Giá trị chỉnh từ phần mềm giữ tới khi <b>tắt nguồn</b> mạch. Mạch có <b>biến trở</b> (Magic 4P): vặn biến trở thì biến trở giành lại quyền. Mạch có <b>nút tốc độ</b> (Mini M5): nút Up/Down vẫn chỉnh thêm như cũ.</li>
</ul>
<div class=""warn""><b>Lưu ý:</b> Mạch dùng firmware cũ (chưa hỗ trợ) sẽ <b>không</b> hiện 2 thanh trượt — cập nhật firmware ở <b>Thông tin mạch</b> để dùng tính năng này.</div>

<h2 id=""loadmqd"">Nạp .mqd xuống chip</h2>
<p>Nút <b>Nạp .mqd</b> (icon mở-file, hiện khi có mạch USB) đọc một file <code>.mqd</code> có sẵn (do nút Xuất tạo) rồi nạp thẳng xuống chip nhớ qua USB — tiện cho việc gửi file cho khách tự nạp mà không cần gửi mạch qua lại.</p>
<ol>
  <li>Cắm mạch (có chip nhớ W25) qua USB.</li>
  <li>Bấm <b>Nạp .mqd</b>, chọn file <code>.mqd</code>.</li>
  <li>Chờ nạp xong — mạch chạy chương trình mới ngay (không cần rút USB).</li>
</ol>
<div class=""warn""><b>Lưu ý:</b> Đang phát Online thì phải dừng trước khi nạp file. Mạch dùng thẻ nhớ không hỗ trợ chức năng này.</div>

<h2 id=""hwinfo"">Thông tin mạch &amp; cập nhật firmware</h2>
<p>Nút <b>Info</b> (icon con chip) mở cửa sổ thông tin mạch điều khiển: đọc qua USB phiên bản firmware, mã phần cứng (HW code), số cổng, dung lượng… và cho phép <b>cập nhật firmware</b> qua bootloader.</p>
<ol>
  <li>Cắm mạch qua USB rồi bấm <b>Info</b>.</li>
  <li>Để cập nhật firmware: chọn file firmware (đã mã hóa, do quy trình build tạo), phần mềm tự đưa mạch vào bootloader, ghi và kiểm tra lại từng trang.</li>
</ol>
<div class=""warn""><b>Lưu ý:</b> Nếu báo ""Kiểm tra firmware lỗi"", thường do file firmware không khớp khóa mã hóa của bootloader đang nạp trên mạch — hãy dùng đúng file build cho dòng mạch đó.</div>

<h2 id=""settings"">Cài đặt</h2>
<p>Nút <b>Settings</b> mở hộp cài đặt: hình vẽ LED (tròn/vuông), VID/PID USB của mạch, độ trễ khung khi xuất, và các tùy chọn khác. Thay đổi áp dụng ngay sau khi bấm OK.</p>

<h2 id=""layout"">Đặt lại bố cục</h2>
<p>Nút <b>Reset layout</b> đưa các panel về vị trí mặc định nếu bạn lỡ kéo chúng rối. Bố cục được tự lưu khi thoát và khôi phục khi mở lại.</p>

<h2 id=""phimtat"">Phím tắt</h2>
<table>
  <tr><th>Phím</th><th>Tác dụng</th></tr>
  <tr><td><kbd>Space</kbd></td><td>Phát / dừng xem trước</td></tr>
  <tr><td><kbd>F4</kbd></td><td>Vừa khít toàn bộ trong Viewport</td></tr>
  <tr><td><kbd>F6</kbd></td><td>Phóng lớp đang chọn bao trùm mọi LED</td></tr>
  <tr><td><kbd>Ctrl</kbd>+<kbd>E</kbd></td><td>Mở hộp thoại Xuất LED</td></tr>
  <tr><td><kbd>Ctrl</kbd>+<kbd>S</kbd></td><td>Lưu dự án</td></tr>
  <tr><td><kbd>Esc</kbd></td><td>Đóng cửa sổ hướng dẫn / hộp thoại</td></tr>
</table>";

        // -------- Property accessors --------

        /// <summary>Main screen help page: side navigation menu + main content, Vietnamese.</summary>
        public static string Main => Page("Hướng dẫn — Màn hình chính", MainNav, MainBody);

        // -------- MAP EDITOR (Vietnamese) --------

        private const string MapNav = @"<div class=""brand"">Trình biên tập MAP<small>Vẽ sơ đồ &amp; đi dây LED</small></div>
<div class=""grp"">Bắt đầu</div>
<a href=""#m-tongquan"">Tổng quan MAP</a>
<a href=""#m-thaotac"">Thao tác chung (zoom/pan/chọn)</a>
<div class=""grp"">Công cụ vẽ</div>
<a href=""#m-select"">Chọn</a>
<a href=""#m-line"">Vẽ đường LED</a>
<a href=""#m-rect"">Vẽ chữ nhật</a>
<a href=""#m-circle"">Vẽ vòng tròn</a>
<div class=""grp"">Đổ LED (Fill)</div>
<a href=""#m-fill"">Rắn / Quét ngang &amp; dọc</a>
<div class=""grp"">Dây tín hiệu</div>
<a href=""#m-wire"">Thêm điểm / Nối / Cắt</a>
<a href=""#m-autowire"">Tự động nối</a>
<a href=""#m-reverse"">Đảo chiều cổng</a>
<div class=""grp"">Sắp xếp</div>
<a href=""#m-align"">Căn &amp; giãn đều</a>
<a href=""#m-group"">Nhóm / tách nhóm</a>
<a href=""#m-mirror"">Lật X / Y</a>
<div class=""grp"">Nhập / Xuất</div>
<a href=""#m-import"">Nhập DXF / ảnh nền</a>
<a href=""#m-exportimg"">Xuất ảnh / PDF sơ đồ</a>
<div class=""grp"">Thông tin</div>
<a href=""#m-ports"">Cổng &amp; thanh trạng thái</a>
<a href=""#m-phimtat"">Phím tắt</a>";

        /// <summary>
        /// Body fragment for Map, built the same way as MainBody. It starts with the top anchor,
        /// and its 17 h2 ids, all prefixed m-, match the hrefs in MapNav one for one. The
        /// serpentine figure draws eight LED circles in two rows of four, spaced 40 units apart. A
        /// single polyline runs from (40,30) across to (160,30), down to (160,70) and back to
        /// (40,70), so the green line shows the top row wired left to right and the bottom row
        /// right to left. The fill-mode, alignment and shortcut tables are plain HTML styled by the
        /// shared table rules in Css.
        /// </summary>
        private const string MapBody = @"<a id=""top""></a>
<h1>Hướng dẫn sử dụng — Trình biên tập MAP</h1>
<p class=""sub"">Vẽ vị trí từng đèn LED và đi dây tín hiệu theo cổng để hiệu ứng chiếu đúng chỗ.</p>
<div class=""tip""><b>Mẹo:</b> Nút <span class=""pill"">?</span> ở <b>góc phải</b> thanh nút, hoặc phím <kbd>F1</kbd>, mở lại trang hướng dẫn này. Nhấn <kbd>Esc</kbd> để đóng.</div>

<h2 id=""m-tongquan"">Tổng quan MAP</h2>
<p>MAP mô tả <b>vật lý</b> của màn hình đèn: mỗi điểm là một LED, thứ tự dây tín hiệu quyết định khung hình hiệu ứng ""chảy"" vào đèn nào. Một MAP gồm:</p>
<ul>
  <li><b>Các LED</b> đặt trên lưới tọa độ (vẽ bằng công cụ đường/chữ nhật/tròn hoặc đổ tự động).</li>
  <li><b>Cổng (port)</b>: nhóm LED nối cùng một dây dữ liệu ra mạch; mỗi cổng có thứ tự 1,2,3… theo chiều đi dây.</li>
  <li><b>Sơ đồ đi dây</b>: đường nối thể hiện LED nào trước, LED nào sau trong cùng cổng.</li>
</ul>
<div class=""fig"">
  <svg width=""300"" height=""120"" viewBox=""0 0 300 120"" xmlns=""http://www.w3.org/2000/svg"">
    <!-- serpentine wiring -->
    <g fill=""#4ea1ff""><circle cx=""40"" cy=""30"" r=""7""/><circle cx=""80"" cy=""30"" r=""7""/><circle cx=""120"" cy=""30"" r=""7""/><circle cx=""160"" cy=""30"" r=""7""/>
      <circle cx=""160"" cy=""70"" r=""7""/><circle cx=""120"" cy=""70"" r=""7""/><circle cx=""80"" cy=""70"" r=""7""/><circle cx=""40"" cy=""70"" r=""7""/></g>
    <polyline points=""40,30 160,30 160,70 40,70"" fill=""none"" stroke=""#3fb27f"" stroke-width=""2""/>
    <text x=""20"" y=""34"" fill=""#ddd"" font-size=""11"" font-family=""Segoe UI"">1</text>
    <text x=""170"" y=""74"" fill=""#ddd"" font-size=""11"" font-family=""Segoe UI"">8</text>
  </svg>
  <figcaption>Đi dây kiểu ""rắn"" (serpentine): LED đánh số 1&#8594;8 theo đường xanh lá.</figcaption>
</div>

<h2 id=""m-thaotac"">Thao tác chung (zoom / pan / chọn)</h2>
<ul>
  <li><b>Lăn chuột</b>: phóng to/thu nhỏ quanh con trỏ.</li>
  <li><b>Giữ chuột giữa / Space + kéo</b>: di chuyển khung nhìn (pan).</li>
  <li><b>Kéo khung chọn</b>: chọn nhiều LED (cửa sổ chọn).</li>
  <li><b>Snap lưới</b>: bật để các LED bám lưới đều tăm tắp.</li>
  <li>Thanh trạng thái dưới đáy hiển thị công cụ, số cổng, số LED, vị trí con trỏ, mức zoom.</li>
</ul>

<h2 id=""m-select"">Công cụ Chọn</h2>
<p>Công cụ <b>Chọn</b> (mũi tên) để chọn, di chuyển và chỉnh sửa LED đã vẽ. Chọn một hoặc nhiều LED rồi kéo để di chuyển; dùng panel Thuộc tính/Cổng để chỉnh thông số. Kết hợp <kbd>Shift</kbd> để chọn thêm.</p>

<h2 id=""m-line"">Vẽ đường LED</h2>
<p>Công cụ <b>Đường</b> đặt một dãy LED thẳng hàng: bấm điểm đầu, kéo tới điểm cuối; số lượng LED theo khoảng cách/khoảng bước đã đặt. Dùng cho viền, thanh ngang/dọc.</p>

<h2 id=""m-rect"">Vẽ chữ nhật</h2>
<p>Công cụ <b>Chữ nhật</b> tạo lưới LED hình chữ nhật (ma trận) — kéo để định kích thước, phần mềm rải LED đều theo hàng &amp; cột. Dùng cho panel/màn hình ma trận.</p>

<h2 id=""m-circle"">Vẽ vòng tròn</h2>
<p>Công cụ <b>Tròn</b> rải LED theo vòng tròn/cung — tiện cho vòng tròn trang trí, bánh xe. Kéo để định bán kính; đặt số LED trên vòng.</p>

<h2 id=""m-fill"">Đổ LED tự động: Rắn / Quét (ngang &amp; dọc)</h2>
<p>Nhóm nút <b>Fill</b> đánh số thứ tự đi dây cho các LED đã chọn theo các kiểu phổ biến:</p>
<table>
  <tr><th>Kiểu</th><th>Mô tả</th></tr>
  <tr><td>Rắn ngang (Snake H)</td><td>Đi hết hàng 1 sang phải, hàng 2 quay ngược về trái, cứ thế zig-zag.</td></tr>
  <tr><td>Rắn dọc (Snake V)</td><td>Như trên nhưng theo cột, zig-zag lên/xuống.</td></tr>
  <tr><td>Quét ngang (Raster H)</td><td>Mọi hàng đều đi cùng một chiều (trái&#8594;phải), nhảy về đầu hàng kế.</td></tr>
  <tr><td>Quét dọc (Raster V)</td><td>Mọi cột đều đi cùng một chiều.</td></tr>
</table>
<div class=""tip""><b>Mẹo:</b> Chọn đúng kiểu khớp cách bạn hàn dây thực tế thì hiệu ứng mới chạy đúng hướng. Kiểu ""rắn"" tiết kiệm dây nhất và hay dùng nhất.</div>

<h2 id=""m-wire"">Dây tín hiệu: Thêm điểm / Nối / Cắt</h2>
<ul>
  <li><b>Thêm điểm</b>: chèn LED vào giữa một chuỗi đã có.</li>
  <li><b>Nối</b>: nối hai chuỗi/điểm thành một mạch dây liên tục (định thứ tự trước–sau).</li>
  <li><b>Cắt</b>: tách một chuỗi thành hai đoạn tại điểm chọn (ví dụ chia sang cổng khác).</li>
</ul>

<h2 id=""m-autowire"">Tự động nối (Auto-wire)</h2>
<p>Nút <b>Tự động nối</b> tự sinh đường đi dây hợp lý cho các LED đã chọn theo thuật toán (gần nhất / serpentine), tiết kiệm thời gian so với nối tay từng điểm. Sau đó vẫn có thể chỉnh lại bằng Nối/Cắt/Đảo chiều.</p>

<h2 id=""m-reverse"">Đảo chiều cổng</h2>
<p>Nút <b>Đảo cổng</b> đảo ngược thứ tự đi dây của cổng đang chọn (đầu thành cuối). Dùng khi hàn dây ngược chiều so với thiết kế mà không muốn vẽ lại.</p>

<h2 id=""m-align"">Căn &amp; giãn đều</h2>
<p>Sau khi chọn nhiều LED, dùng nhóm nút căn lề để xếp thẳng hàng/đều khoảng cách:</p>
<table>
  <tr><th>Nút</th><th>Tác dụng</th><th>Phím tắt</th></tr>
  <tr><td>Căn trên/dưới/trái/phải</td><td>Dóng các LED về một mép.</td><td><kbd>Ctrl</kbd>+<kbd>Shift</kbd>+<kbd>T/B/L/R</kbd></td></tr>
  <tr><td>Giãn đều ngang</td><td>Chia đều khoảng cách theo phương ngang.</td><td><kbd>Ctrl</kbd>+<kbd>Shift</kbd>+<kbd>H</kbd></td></tr>
  <tr><td>Giãn đều dọc</td><td>Chia đều khoảng cách theo phương dọc.</td><td><kbd>Ctrl</kbd>+<kbd>Shift</kbd>+<kbd>V</kbd></td></tr>
</table>

<h2 id=""m-group"">Nhóm / tách nhóm</h2>
<p>Một <b>nhóm</b> được coi là một đối tượng — luôn chọn và di chuyển cùng nhau, vẽ viền màu để dễ nhận. Tiện khi xử lý cả cụm đèn.</p>
<ul>
  <li><b>Nhóm</b> các LED đã chọn: <kbd>Ctrl</kbd>+<kbd>G</kbd>.</li>
  <li><b>Tách nhóm</b>: <kbd>Ctrl</kbd>+<kbd>U</kbd>.</li>
</ul>

<h2 id=""m-mirror"">Lật X / Y</h2>
<p>Nút <b>Lật X</b> (gương ngang) và <b>Lật Y</b> (gương dọc) lật vị trí các LED đã chọn — dựng nhanh phần đối xứng của sơ đồ.</p>

<h2 id=""m-import"">Nhập DXF / ảnh nền</h2>
<ul>
  <li><b>Nhập DXF</b> (<kbd>Ctrl</kbd>+<kbd>I</kbd>): nạp bản vẽ kỹ thuật (CAD) làm khung tham chiếu để đặt LED theo đúng hình dạng thiết kế.</li>
  <li><b>Nhập ảnh nền</b>: chèn một ảnh làm lớp nền mờ phía dưới để vẽ LED đồ theo (ví dụ ảnh chữ/logo).</li>
</ul>

<h2 id=""m-exportimg"">Xuất ảnh / PDF sơ đồ</h2>
<ul>
  <li><b>Xuất ảnh</b>: lưu sơ đồ đi dây thành ảnh để gửi thợ hàn.</li>
  <li><b>Xuất PDF</b>: lưu sơ đồ ra PDF (kèm số thứ tự/cổng) — bản vẽ thi công.</li>
</ul>
<div class=""tip""><b>Mẹo:</b> Bản vẽ đi dây có đánh số giúp thợ hàn nối đúng thứ tự cổng, tránh sai hướng hiệu ứng.</div>

<h2 id=""m-ports"">Cổng &amp; thanh trạng thái</h2>
<p>Panel <b>Cổng</b> liệt kê các cổng và số LED mỗi cổng — kiểm tra tải mỗi cổng (số LED/cổng) so với khả năng của mạch nhận. Panel <b>Thông tin</b>/<b>Hình</b> cho biết thuộc tính đối tượng đang chọn. Thanh trạng thái dưới đáy: công cụ hiện tại, tổng cổng, tổng LED, vị trí con trỏ, mức zoom.</p>
<div class=""warn""><b>Lưu ý:</b> Vượt số LED/cổng hoặc số cổng mà mạch hỗ trợ sẽ khiến phát Online/nạp bị từ chối. Cân đối số LED giữa các cổng để đạt khung hình mượt.</div>

<h2 id=""m-phimtat"">Phím tắt (MAP)</h2>
<table>
  <tr><th>Phím</th><th>Tác dụng</th></tr>
  <tr><td><kbd>Ctrl</kbd>+<kbd>S</kbd> / <kbd>Ctrl</kbd>+<kbd>Z</kbd> / <kbd>Ctrl</kbd>+<kbd>Y</kbd></td><td>Lưu / Hoàn tác / Làm lại</td></tr>
  <tr><td><kbd>Ctrl</kbd>+<kbd>I</kbd></td><td>Nhập DXF</td></tr>
  <tr><td><kbd>Ctrl</kbd>+<kbd>G</kbd> / <kbd>Ctrl</kbd>+<kbd>U</kbd></td><td>Nhóm / Tách nhóm</td></tr>
  <tr><td><kbd>Ctrl</kbd>+<kbd>Shift</kbd>+<kbd>T/B/L/R</kbd></td><td>Căn trên / dưới / trái / phải</td></tr>
  <tr><td><kbd>Ctrl</kbd>+<kbd>Shift</kbd>+<kbd>H</kbd> / <kbd>V</kbd></td><td>Giãn đều ngang / dọc</td></tr>
  <tr><td><kbd>Space</kbd> + kéo</td><td>Di chuyển khung nhìn</td></tr>
</table>";

        /// <summary>MAP editor help page: side navigation menu + main content, Vietnamese.</summary>
        public static string Map => Page("Hướng dẫn — Trình biên tập MAP", MapNav, MapBody);
    }
}
