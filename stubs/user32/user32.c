/* Thay thế: user32.dll của Windows trên Mono (Linux). Chỉ các hàm app gọi qua DllImport;
   trả kết quả vô hại để nơi gọi chạy tiếp (kéo form không viền, WM_SETREDRAW, WindowFromPoint). */
#include <stdint.h>

typedef struct { int32_t x, y; } POINT;   /* System.Drawing.Point truyền theo giá trị */

/* Không có capture nào để nhả: báo thành công (TRUE). */
int32_t ReleaseCapture(void) { return 1; }

/* Không gửi thông điệp nào: trả 0. */
intptr_t SendMessage(void *hwnd, int32_t msg, intptr_t wparam, intptr_t lparam)
{
    (void)hwnd; (void)msg; (void)wparam; (void)lparam;
    return 0;
}

/* Không biết cửa sổ nào dưới con trỏ: NULL (Control.FromHandle trả null). */
void *WindowFromPoint(POINT p) { (void)p; return 0; }
