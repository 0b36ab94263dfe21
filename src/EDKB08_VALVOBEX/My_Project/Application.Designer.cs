namespace EDKB08_VALVOBEX.My;

[System.CodeDom.Compiler.GeneratedCodeAttribute("MyTemplate", "11.0.0.0")]
[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
internal class MyApplication : Microsoft.VisualBasic.ApplicationServices.ApplicationBase {
    public MyApplication() {
    }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("MyTemplate", "11.0.0.0")]
[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
internal class MyComputer : Microsoft.VisualBasic.Devices.Computer {
    [System.Diagnostics.DebuggerHidden]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
    public MyComputer() {
    }
}
