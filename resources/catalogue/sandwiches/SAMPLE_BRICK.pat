*SAMPLE_BRICK, Brick diagonal lines
45, 0,0, 0,1
