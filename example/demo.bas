' norviLio demo script: RunScript.exe example/demo.bas list NAME=World
INCLUDE demo_lib.bas

DIM NAME = "nobody"
DIM COUNT = 3

SUB MAIN
    DIM I
    PRINT "Hello, " & NAME & "!"
    FOR I = 1 TO COUNT
        PRINT I; " squared is "; SQUARE(I)
    NEXT
    CALL TOTAL(COUNT)
    CALL CONSOLE.WRITE("Greetings from the host")
    PRINTRESULT "done with " & NAME
END SUB
