/* 代替 Windows 的 user32.dll：MessageBeep 不出声，返回成功 */
int MessageBeep(unsigned type) { return 1; }
