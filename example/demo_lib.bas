' Included by demo.bas

FUNCTION SQUARE(N)
    SQUARE = N * N
END FUNCTION

SUB TOTAL(N)
    DIM SUM = 0
    DIM J
    FOR J = 1 TO N
        SUM = SUM + SQUARE(J)
    NEXT
    PRINT "Sum of squares: "; SUM
END SUB
