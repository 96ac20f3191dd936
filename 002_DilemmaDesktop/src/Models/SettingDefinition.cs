namespace DilemmaDesktop.Models; public enum SettingKind{Toggle,Combo,Slider,Number,Text}
